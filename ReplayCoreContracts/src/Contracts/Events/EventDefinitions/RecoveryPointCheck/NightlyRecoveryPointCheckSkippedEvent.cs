/*
 * Warning-level event carrying RecoveryPointCheckEventDetailsInfo; it declares no members of its
 * own.
 */
using Replay.Core.Contracts.Events;

namespace Replay.Core.Contracts.Events.EventDefinitions.RecoveryPointCheck
{
    [Event(EventLevel.Warning)]
    public class NightlyRecoveryPointCheckSkippedEvent : EventBase<RecoveryPointCheckEventDetailsInfo>
    {
    }
}
