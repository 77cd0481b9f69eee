/*
 * Warning-level event carrying one skipped machine's id and display name.
 */
using Replay.Core.Contracts.Events;

namespace Replay.Core.Contracts.Events.EventDefinitions.Rollup
{
    [Event(EventLevel.Warning)]
    public class RollupSkippedDueToNotReplicatedRecoveryPointsEvent : EventBase<RollupJobSkippedEventDetailsInfo>
    {
    }
}
