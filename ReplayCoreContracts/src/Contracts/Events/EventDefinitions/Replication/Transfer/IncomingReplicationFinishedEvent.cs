using Replay.Core.Contracts.Events;

namespace Replay.Core.Contracts.Events.EventDefinitions.Replication.Transfer
{
    public class IncomingReplicationFinishedEvent : EventBase<IncomingAgentReplicationEventDetailsInfo>
    {
    }
}
