/*
 * Error-level event carrying RecoveryPointCheckEventDetailsInfo; it adds no members.
 */
using Replay.Core.Contracts.Events;

namespace Replay.Core.Contracts.Events.EventDefinitions.RecoveryPointCheck
{
    [Event(EventLevel.Error)]
    public class RecoveryPointCheckFailedEvent : EventBase<RecoveryPointCheckEventDetailsInfo>
    {
    }
}
