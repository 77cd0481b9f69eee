using Replay.Core.Contracts.Events;

namespace Replay.Core.Contracts.Events.EventDefinitions.Exchange
{
    /// <summary>
    /// The nightly mountability check of a machine was turned off because the appliance does not
    /// allow it.
    /// </summary>
    [Event(EventLevel.Warning)]
    public class NightlyMountabilityConfigurationLimitedEvent : EventBase<ExchangeEventDetailsInfo>
    {
    }
}
