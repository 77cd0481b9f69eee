/*
 * A warning-level event for an appliance status change, carrying appliance details.
 */
using Replay.Core.Contracts.Events;

namespace Replay.Core.Contracts.Events.EventDefinitions.ApplianceEvents
{
    [Event(EventLevel.Warning)]
    public class ApplianceStatusChangedEvent : EventBase<ApplianceDetailsInfo>
    {
    }
}
