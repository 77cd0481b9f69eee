using Replay.Core.Contracts.Events;

namespace Replay.Core.Contracts.Events.EventDefinitions.Clouds
{
    public class CloudAccountConfigurationChangedEvent : EventBase<CloudEventDetailsInfo>
    {
    }
}
