/*
 * Declares a warning-level event that carries OracleLogTruncationEventDetailsInfo details and adds
 * no members.
 */
using Replay.Core.Contracts.Events;

namespace Replay.Core.Contracts.Events.EventDefinitions.Oracle
{
    [Event(EventLevel.Warning)]
    public class OracleLogTruncationSkippedForAgentEvent : EventBase<OracleLogTruncationEventDetailsInfo>
    {
    }
}
