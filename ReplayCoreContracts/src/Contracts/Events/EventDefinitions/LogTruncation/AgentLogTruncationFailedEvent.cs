/*
 * Error-level event for a failed log truncation on an agent.
 */
using Replay.Core.Contracts.Events;

namespace Replay.Core.Contracts.Events.EventDefinitions.LogTruncation
{
    [Event(EventLevel.Error)]
    public class AgentLogTruncationFailedEvent : EventBase<AgentLogTruncationDetailsInfo>
    {
    }
}
