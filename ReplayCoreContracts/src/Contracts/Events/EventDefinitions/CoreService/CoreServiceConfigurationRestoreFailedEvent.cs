/*
 * Error-level event for a service whose configuration restore failed, carrying
 * CoreServiceConfigurationRestoreFailedEventDetailsInfo.
 */
using Replay.Core.Contracts.Events;

namespace Replay.Core.Contracts.Events.EventDefinitions.CoreService
{
    [Event(EventLevel.Error)]
    public class CoreServiceConfigurationRestoreFailedEvent : EventBase<CoreServiceConfigurationRestoreFailedEventDetailsInfo>
    {
    }
}
