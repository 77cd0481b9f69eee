using Replay.Core.Contracts.Replication;

namespace Replay.Core.Implementation.Replication.Jobs
{
    /// <summary>
    /// Rolls up the replicated recovery points of the given granularity cells.
    /// </summary>
    public class RemoteReplicationRollupJobRequest : RemoteReplicationChildJobRequest
    {
        public GranularityCellsCollection GranularityCells { get; set; }
    }
}
