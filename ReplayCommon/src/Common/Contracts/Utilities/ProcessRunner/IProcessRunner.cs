using System;
using System.Threading;

namespace Replay.Common.Contracts.Utilities.ProcessRunner
{
    /// <summary>
    /// A process that a job starts and waits for.
    /// </summary>
    public interface IProcessRunner : IDisposable
    {
        event EventHandler Exited;

        int ExitCode { get; }

        void Start();

        /// <summary>
        /// Waits for the process to exit; cancelling kills it and throws <see cref="OperationCanceledException"/>.
        /// </summary>
        void Wait(CancellationToken cancellationToken);
    }
}
