using Replay.Logging;

namespace Replay.Common.Contracts.Utilities.StatusWriter
{
    public interface IStatusWriterFactory
    {
        /// <summary>
        /// A writer that appends the statuses to a file.
        /// </summary>
        IStatusWriter Create(string logFilePath);

        /// <summary>
        /// A writer that logs the statuses.
        /// </summary>
        IStatusWriter Create(ILogger logger);
    }
}
