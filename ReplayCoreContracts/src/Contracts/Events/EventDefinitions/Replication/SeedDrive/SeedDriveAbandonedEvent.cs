using Replay.Core.Contracts.Events;

namespace Replay.Core.Contracts.Events.EventDefinitions.Replication.SeedDrive
{
    public class SeedDriveAbandonedEvent : EventBase<SeedDriveEventDetailsInfo>
    {
    }
}
