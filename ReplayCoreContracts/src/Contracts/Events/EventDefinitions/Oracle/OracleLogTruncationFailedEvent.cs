/*
 * Declares an error-level event that carries OracleLogTruncationEventDetailsInfo details and adds
 * no members.
 */
using Replay.Core.Contracts.Events;

namespace Replay.Core.Contracts.Events.EventDefinitions.Oracle
{
    [Event(EventLevel.Error)]
    public class OracleLogTruncationFailedEvent : EventBase<OracleLogTruncationEventDetailsInfo>
    {
    }
}
