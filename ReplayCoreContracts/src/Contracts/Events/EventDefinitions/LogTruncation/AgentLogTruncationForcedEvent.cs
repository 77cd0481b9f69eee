/*
 * Information-level event for a forced log truncation on an agent.
 */
using Replay.Core.Contracts.Events;

namespace Replay.Core.Contracts.Events.EventDefinitions.LogTruncation
{
    [Event(EventLevel.Information)]
    public class AgentLogTruncationForcedEvent : EventBase<AgentLogTruncationDetailsInfo>
    {
    }
}
