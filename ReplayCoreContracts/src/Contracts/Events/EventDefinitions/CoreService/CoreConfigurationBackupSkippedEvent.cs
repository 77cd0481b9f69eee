/*
 * Warning-level event for a skipped Core configuration backup, with
 * CoreConfigurationBackupEventDetailsInfo as payload.
 */
using Replay.Core.Contracts.Events;

namespace Replay.Core.Contracts.Events.EventDefinitions.CoreService
{
    [Event(EventLevel.Warning)]
    public class CoreConfigurationBackupSkippedEvent : EventBase<CoreConfigurationBackupEventDetailsInfo>
    {
    }
}
