using Replay.Core.Contracts.Events;

namespace Replay.Core.Contracts.Events.EventDefinitions.Replication.SeedDrive
{
    /// <summary>
    /// Raised when agents asked for a seed drive are not replicated to the slave core; they are
    /// left out of the seed drive.
    /// </summary>
    [Event(EventLevel.Warning)]
    public class SeedDriveAgentIsNotReplicatedEvent : EventBase<EventDetailsInfo>
    {
    }
}
