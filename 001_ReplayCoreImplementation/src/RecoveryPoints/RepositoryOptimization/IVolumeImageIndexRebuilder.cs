/*
 * Defines a disposable volume image index rebuild task identified by a Guid. It has the same
 * TotalWork, Do with progress callback, Interrupt and Cancel shape as IRepositoryOptimizer.
 */
namespace Replay.Core.Implementation.RecoveryPoints.RepositoryOptimization
{
    using System;
    using System.Diagnostics.CodeAnalysis;

    public interface IVolumeImageIndexRebuilder : IDisposable
    {
        Guid Id { get; }

        ulong TotalWork { get; }

        [SuppressMessage("Microsoft.Naming", "CA1716:IdentifiersShouldNotMatchKeywords", MessageId = "Do", Justification = "Very good")]
        void Do(Action<ulong> progress);

        void Interrupt();

        void Cancel();
    }
}
