/*
 * Defines a disposable repository optimization task that reports its total work as a ulong, runs
 * through Do while passing ulong progress values to a callback, and can be interrupted or
 * cancelled.
 */
namespace Replay.Core.Implementation.RecoveryPoints.RepositoryOptimization
{
    using System;
    using System.Diagnostics.CodeAnalysis;

    public interface IRepositoryOptimizer : IDisposable
    {
        ulong TotalWork { get; }

        [SuppressMessage("Microsoft.Naming", "CA1716:IdentifiersShouldNotMatchKeywords", MessageId = "Do", Justification = "Very good")]
        void Do(Action<ulong> progress);

        void Interrupt();

        void Cancel();
    }
}
