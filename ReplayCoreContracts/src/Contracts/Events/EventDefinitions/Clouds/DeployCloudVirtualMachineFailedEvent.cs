/*
 * Error-level event for a failed cloud virtual machine deployment, carrying
 * DeployCloudVirtualMachineEventDetailsInfo.
 */
using Replay.Core.Contracts.Events;

namespace Replay.Core.Contracts.Events.EventDefinitions.Clouds
{
    [Event(EventLevel.Error)]
    public class DeployCloudVirtualMachineFailedEvent : EventBase<DeployCloudVirtualMachineEventDetailsInfo>
    {
    }
}
