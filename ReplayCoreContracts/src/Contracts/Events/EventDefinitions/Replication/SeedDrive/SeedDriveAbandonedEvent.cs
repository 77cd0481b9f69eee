/*
 * Warning-level event carrying SeedDriveEventDetailsInfo; it adds no members.
 */
using Replay.Core.Contracts.Events;

namespace Replay.Core.Contracts.Events.EventDefinitions.Replication.SeedDrive
{
    [Event(EventLevel.Warning)]
    public class SeedDriveAbandonedEvent : EventBase<SeedDriveEventDetailsInfo>
    {
    }
}
