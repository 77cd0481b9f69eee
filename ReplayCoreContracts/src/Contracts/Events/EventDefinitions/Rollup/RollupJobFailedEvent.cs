/*
 * Error-level event using RollupJobFailedEventDetailsInfo, which adds nothing to the job details.
 */
using Replay.Core.Contracts.Events;

namespace Replay.Core.Contracts.Events.EventDefinitions.Rollup
{
    [Event(EventLevel.Error)]
    public class RollupJobFailedEvent : EventBase<RollupJobFailedEventDetailsInfo>
    {
    }
}
