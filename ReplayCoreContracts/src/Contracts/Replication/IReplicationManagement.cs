using Replay.Core.Contracts.Repositories;

namespace Replay.Core.Contracts.Replication
{
    /// <summary>
    /// The replication settings a Core offers to the user of another Core that pairs with it.
    /// </summary>
    public interface IReplicationManagement
    {
        /// <summary>
        /// The repositories of this Core that can take replicas of the Core described.
        /// </summary>
        RepositoryInfoCollection GetAvailableRepositoriesByCoreInfo(RemoteCoreSummaryInfo coreInfo);
    }
}
