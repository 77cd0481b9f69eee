/*
 * A warning-level event for a skipped nightly attachability job, carrying the reason it did not
 * run.
 */
using Replay.Core.Contracts.Events;

namespace Replay.Core.Contracts.Events.EventDefinitions.Attachability.Nightly
{
    [Event(EventLevel.Warning)]
    public class NightlyAttachabilitySkippedEvent : EventBase<NightlyAttachabilityJobWasNotRunEventDetailsInfo>
    {
    }
}
