/*
 * Information-level event reporting Core configuration restore progress through
 * CoreConfigurationRestoreProgressEventDetailsInfo.
 */
using Replay.Core.Contracts.Events;

namespace Replay.Core.Contracts.Events.EventDefinitions.CoreService
{
    [Event(EventLevel.Information)]
    public class CoreConfigurationRestoreProgressEvent : EventBase<CoreConfigurationRestoreProgressEventDetailsInfo>
    {
    }
}
