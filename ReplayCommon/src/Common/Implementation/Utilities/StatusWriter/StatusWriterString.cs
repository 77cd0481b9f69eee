/*
 * Appends each status with a CRLF line end to the output builder and each error status to the
 * error builder. Each builder is locked while it is written, so lines written from several threads
 * stay whole. The caller owns the builders and reads them, and disposing does nothing.
 */
using System.Text;
using Replay.Common.Contracts.Utilities.StatusWriter;

namespace Replay.Common.Implementation.Utilities.StatusWriter
{
    /// <summary>
    /// Collects the statuses in memory: statuses in one text, error statuses in another.
    /// </summary>
    public sealed class StatusWriterString : IStatusWriter
    {
        private readonly StringBuilder _output;
        private readonly StringBuilder _error;

        public StatusWriterString(StringBuilder output, StringBuilder error)
        {
            _output = output;
            _error = error;
        }

        public void WriteStatus(string status)
        {
            lock (_output)
            {
                _output.Append(status).Append("\r\n");
            }
        }

        public void WriteErrorStatus(string status)
        {
            lock (_error)
            {
                _error.Append(status).Append("\r\n");
            }
        }

        public void Dispose()
        {
        }
    }
}
