/*
 * Information-level event for dismounting all recovery points on the Core.
 */
using Replay.Core.Contracts.Events;

namespace Replay.Core.Contracts.Events.EventDefinitions.LocalMount
{
    [Event(EventLevel.Information)]
    public class DismountAllRecoveryPointsOnCoreEvent : EventBase<LocalDismountEventDetailsInfo>
    {
    }
}
