/*
 * Builds status writers of two kinds: one appends timestamped lines to a log file, the other
 * forwards statuses to a logger as info or error entries. Disposing the file writer closes the
 * file, while disposing the logger writer does nothing.
 */
using System;
using System.Globalization;
using System.IO;
using Replay.Common.Contracts.Utilities.StatusWriter;
using Replay.Logging;

namespace Replay.Common.Implementation.Utilities.StatusWriter
{
    public class StatusWriterFactory : IStatusWriterFactory
    {
        public IStatusWriter Create(string logFilePath)
        {
            return new FileStatusWriter(logFilePath);
        }

        public IStatusWriter Create(ILogger logger)
        {
            return new LoggerStatusWriter(logger);
        }

        private sealed class FileStatusWriter : IStatusWriter
        {
            private readonly StreamWriter _writer;

            public FileStatusWriter(string path)
            {
                var folder = Path.GetDirectoryName(Path.GetFullPath(path));
                // CreateDirectory leaves an existing folder as it is. FileShare.Read lets others
                // read the log while it is open, and AutoFlush writes each line to the file at
                // once.
                Directory.CreateDirectory(folder);
                _writer = new StreamWriter(new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.Read)) { AutoFlush = true };
            }

            public void WriteStatus(string status)
            {
                Write("INFO", status);
            }

            public void WriteErrorStatus(string status)
            {
                Write("ERROR", status);
            }

            public void Dispose()
            {
                _writer.Dispose();
            }

            private void Write(string kind, string status)
            {
                // The lock keeps lines from several threads whole. Timestamps are in local time
                // and invariant culture.
                lock (_writer)
                {
                    _writer.WriteLine(string.Format(CultureInfo.InvariantCulture, "{0:yyyy-MM-dd HH:mm:ss} {1} {2}", DateTime.Now, kind, status));
                }
            }
        }

        private sealed class LoggerStatusWriter : IStatusWriter
        {
            private readonly ILogger _logger;

            public LoggerStatusWriter(ILogger logger)
            {
                _logger = logger;
            }

            public void WriteStatus(string status)
            {
                // The status is passed as an argument, not as the format, so braces in it are not
                // read as placeholders.
                _logger.Info("{0}", status);
            }

            public void WriteErrorStatus(string status)
            {
                _logger.Error("{0}", status);
            }

            public void Dispose()
            {
            }
        }
    }
}
