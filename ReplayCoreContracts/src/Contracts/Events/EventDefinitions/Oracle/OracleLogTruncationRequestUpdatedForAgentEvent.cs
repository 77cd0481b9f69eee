/*
 * Declares an information-level event that carries OracleLogTruncationEventDetailsInfo details and
 * adds no members of its own.
 */
using Replay.Core.Contracts.Events;

namespace Replay.Core.Contracts.Events.EventDefinitions.Oracle
{
    [Event(EventLevel.Information)]
    public class OracleLogTruncationRequestUpdatedForAgentEvent : EventBase<OracleLogTruncationEventDetailsInfo>
    {
    }
}
