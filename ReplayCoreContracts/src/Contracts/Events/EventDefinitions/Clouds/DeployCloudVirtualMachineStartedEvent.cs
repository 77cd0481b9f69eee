/*
 * Information-level event for a started cloud virtual machine deployment, carrying
 * DeployCloudVirtualMachineEventDetailsInfo.
 */
using Replay.Core.Contracts.Events;

namespace Replay.Core.Contracts.Events.EventDefinitions.Clouds
{
    [Event(EventLevel.Information)]
    public class DeployCloudVirtualMachineStartedEvent : EventBase<DeployCloudVirtualMachineEventDetailsInfo>
    {
    }
}
