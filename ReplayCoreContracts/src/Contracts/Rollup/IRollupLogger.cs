namespace Replay.Core.Contracts.Rollup
{
    using System;

    /// <summary>
    /// The log of the rollups, kept apart from the log of the Core.
    /// </summary>
    public interface IRollupLogger
    {
        bool IsLoggingEnabled { get; }

        void Debug(string message);

        void Debug(string format, params object[] args);
    }
}
