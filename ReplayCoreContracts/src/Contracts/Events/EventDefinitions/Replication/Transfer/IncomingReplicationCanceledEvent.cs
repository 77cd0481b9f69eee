using Replay.Core.Contracts.Events;

namespace Replay.Core.Contracts.Events.EventDefinitions.Replication.Transfer
{
    public class IncomingReplicationCanceledEvent : EventBase<IncomingAgentReplicationEventDetailsInfo>
    {
    }
}
