namespace Replay.Core.Contracts.Events.EventDefinitions.HyperV
{
    /// <summary>
    /// The VSS snapshot of a Hyper-V virtual machine failed.
    /// </summary>
    [Event(EventLevel.Warning)]
    public class HyperVMachineVssFailedEvent : EventBase<HyperVEventDetailsInfo>
    {
    }
}
