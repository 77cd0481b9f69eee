using System;

namespace Replay.Common.Contracts.Utilities.StatusWriter
{
    /// <summary>
    /// Where a job or a process it runs reports what it is doing, line by line.
    /// </summary>
    public interface IStatusWriter : IDisposable
    {
        void WriteStatus(string status);

        void WriteErrorStatus(string status);
    }
}
