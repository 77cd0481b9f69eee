/*
 * Warning-level event carrying RemoteMasterCoreEventDetailsInfo; it declares no members of its
 * own.
 */
using Replay.Core.Contracts.Events;

namespace Replay.Core.Contracts.Events.EventDefinitions.Replication.Pairing
{
    [Event(EventLevel.Warning)]
    public class AgentReplicationRequestIgnoredByThisCoreEvent : EventBase<RemoteMasterCoreEventDetailsInfo>
    {
    }
}
