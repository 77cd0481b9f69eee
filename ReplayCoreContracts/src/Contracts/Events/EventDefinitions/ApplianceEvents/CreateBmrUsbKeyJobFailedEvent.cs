/*
 * An error-level event for a failed recovery USB key job, with target details.
 */
using Replay.Core.Contracts.Events;

namespace Replay.Core.Contracts.Events.EventDefinitions.ApplianceEvents
{
    [Event(EventLevel.Error)]
    public class CreateBmrUsbKeyJobFailedEvent : EventBase<CreateBmrUsbKeyJobDetailsInfo>
    {
    }
}
