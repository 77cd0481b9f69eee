/*
 * An error-level event for a failed database attachability check, with the database, instance and
 * recovery point names.
 */
using Replay.Core.Contracts.Events;

namespace Replay.Core.Contracts.Events.EventDefinitions.Attachability.RecoveryPoint
{
    [Event(EventLevel.Error)]
    public class DatabaseAttachabilityFailedEvent : EventBase<DatabaseAttachabilityEventDetailsInfo>
    {
    }
}
