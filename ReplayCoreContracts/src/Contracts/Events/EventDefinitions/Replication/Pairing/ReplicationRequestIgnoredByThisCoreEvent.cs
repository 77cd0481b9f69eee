using Replay.Core.Contracts.Events;

namespace Replay.Core.Contracts.Events.EventDefinitions.Replication.Pairing
{
    public class ReplicationRequestIgnoredByThisCoreEvent : EventBase<RemoteMasterCoreEventDetailsInfo>
    {
    }
}
