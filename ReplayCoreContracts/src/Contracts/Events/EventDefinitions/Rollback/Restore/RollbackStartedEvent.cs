/*
 * Information-level event whose details list the volumes, the recovery point time and the machine
 * ids.
 */
using Replay.Core.Contracts.Events;

namespace Replay.Core.Contracts.Events.EventDefinitions.Rollback.Restore
{
    [Event(EventLevel.Information)]
    public class RollbackStartedEvent : EventBase<RollbackEventDetailsInfo>
    {
    }
}
