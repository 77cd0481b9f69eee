namespace Replay.Core.Contracts.RecoveryPoints.ImplementationDependent
{
    using System;
    using System.Threading;

    /// <summary>
    /// Builds a volume snapshot in a repository.
    /// </summary>
    public interface IImplementationDependentVolumeSnapshotBuilderBase : IDisposable
    {
        T ReadCustomMetadata<T>(string name);

        void WriteCustomMetadata<T>(string name, T value);

        /// <summary>
        /// Completes the snapshot and returns it.
        /// </summary>
        IImplementationDependentVolumeSnapshot Commit(CancellationToken cancellationToken);

        /// <summary>
        /// Writes out what was built so far (to be resumed later) and returns the snapshot in its current state.
        /// </summary>
        IImplementationDependentVolumeSnapshot Flush(CancellationToken cancellationToken);
    }
}
