using Replay.Core.Contracts.Events;

namespace Replay.Core.Contracts.Events.EventDefinitions.Replication.Configuration
{
    public class ReplicationLimitedOnCoreEvent : EventBase<ReplicationEventDetailsInfo>
    {
    }
}
