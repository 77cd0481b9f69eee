/*
 * Defines a factory for the child jobs of remote replication: a remote rollup executor, a remote
 * volume images deleter and a remote metadata updater.
 */
namespace Replay.Core.Implementation.Replication.Jobs
{
    using System.Diagnostics.CodeAnalysis;
    using Core.Contracts.Replication;
    using Core.Contracts.Rollup;

    public interface IRemoteReplicationChildJobsFactory
    {
        IRemoteRollupExecutor CreateRemoteRollupExecutor();

        [SuppressMessage("Microsoft.Naming", "CA1704:IdentifiersShouldBeSpelledCorrectly", MessageId = "Deleter", Justification = "This method will be removed later.")]
        IRemoteVolumeImagesDeleter CreateRemoteVolumeImagesDeleter();

        IRemoteMetadataUpdater CreateRemoteMetadataUpdater();
    }
}
