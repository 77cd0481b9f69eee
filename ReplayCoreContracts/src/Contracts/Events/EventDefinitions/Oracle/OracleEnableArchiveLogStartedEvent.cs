/*
 * Declares an information-level event that carries EnableArchiveLogEventDetailsInfo details and
 * adds no members.
 */
using Replay.Core.Contracts.Events;

namespace Replay.Core.Contracts.Events.EventDefinitions.Oracle
{
    [Event(EventLevel.Information)]
    public class OracleEnableArchiveLogStartedEvent : EventBase<EnableArchiveLogEventDetailsInfo>
    {
    }
}
