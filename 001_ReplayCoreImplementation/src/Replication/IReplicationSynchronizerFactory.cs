/*
 * Defines a factory that creates an IReplicationSynchronizer for a given replication mode.
 */
namespace Replay.Core.Implementation.Replication
{
    using Common.Contracts.Sockets;
    using Core.Contracts.BackgroundJobs;

    public interface IReplicationSynchronizerFactory
    {
        IReplicationSynchronizer Create(Contracts.Replication.ReplicationMode replicationMode);
    }
}
