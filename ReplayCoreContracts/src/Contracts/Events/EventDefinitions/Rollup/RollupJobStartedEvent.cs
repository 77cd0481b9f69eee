/*
 * Information-level event with the member-less RollupJobEventDetailsInfo as its details.
 */
using Replay.Core.Contracts.Events;

namespace Replay.Core.Contracts.Events.EventDefinitions.Rollup
{
    [Event(EventLevel.Information)]
    public class RollupJobStartedEvent : EventBase<RollupJobEventDetailsInfo>
    {
    }
}
