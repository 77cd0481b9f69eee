/*
 * Declares an error-level event that carries DatabaseChecksumCheckEventDetailsInfo details and
 * adds no members of its own.
 */
using Replay.Core.Contracts.Events;

namespace Replay.Core.Contracts.Events.EventDefinitions.Protection.Exchange
{
    [Event(EventLevel.Error)]
    public class ChecksumCheckFailedForDatabaseEvent : EventBase<DatabaseChecksumCheckEventDetailsInfo>
    {
    }
}
