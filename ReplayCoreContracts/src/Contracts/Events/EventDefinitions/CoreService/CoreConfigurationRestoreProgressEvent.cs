using Replay.Core.Contracts.Events;

namespace Replay.Core.Contracts.Events.EventDefinitions.CoreService
{
    public class CoreConfigurationRestoreProgressEvent : EventBase<CoreConfigurationRestoreProgressEventDetailsInfo>
    {
    }
}
