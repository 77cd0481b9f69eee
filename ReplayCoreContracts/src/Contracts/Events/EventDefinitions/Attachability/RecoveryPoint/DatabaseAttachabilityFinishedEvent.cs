/*
 * An information-level event for a finished database attachability check, with the database,
 * instance and recovery point names.
 */
using Replay.Core.Contracts.Events;

namespace Replay.Core.Contracts.Events.EventDefinitions.Attachability.RecoveryPoint
{
    [Event(EventLevel.Information)]
    public class DatabaseAttachabilityFinishedEvent : EventBase<DatabaseAttachabilityEventDetailsInfo>
    {
    }
}
