/*
 * Warning-level event for a log truncation skipped abnormally, carrying the skip reason.
 */
using Replay.Core.Contracts.Events;

namespace Replay.Core.Contracts.Events.EventDefinitions.LogTruncation
{
    [Event(EventLevel.Warning)]
    public class AgentLogTruncationSkippedAbnormalEvent : EventBase<AgentLogTruncationSkippedDetailsInfo>
    {
    }
}
