/*
 * Error-level event with RollbackEventDetailsInfo: volumes, recovery point time and machines.
 */
using Replay.Core.Contracts.Events;

namespace Replay.Core.Contracts.Events.EventDefinitions.Rollback.Restore
{
    [Event(EventLevel.Error)]
    public class RollbackFailedEvent : EventBase<RollbackEventDetailsInfo>
    {
    }
}
