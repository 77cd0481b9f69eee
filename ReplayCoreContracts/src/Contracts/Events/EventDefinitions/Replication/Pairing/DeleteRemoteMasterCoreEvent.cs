using Replay.Core.Contracts.Events;

namespace Replay.Core.Contracts.Events.EventDefinitions.Replication.Pairing
{
    public class DeleteRemoteMasterCoreEvent : EventBase<RemoteMasterCoreEventDetailsInfo>
    {
    }
}
