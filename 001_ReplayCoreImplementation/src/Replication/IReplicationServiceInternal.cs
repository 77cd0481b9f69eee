/*
 * Declares the internal replication service, adding configuration and backup support, a unique
 * remote slave core name derived from a display name, and a configuration write.
 */
using Replay.Core.Contracts.Replication;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.ServiceHost.Contracts.Services;
namespace Replay.Core.Implementation.Replication
{
    public interface IReplicationServiceInternal : IReplicationService,
        IConfigurableService<ReplicationServiceConfiguration>,
        IBackupableService
    {
        string GetUniqueRemoteSlaveCoreName(string coreDisplayName);
        void WriteConfiguration();
    }
}
