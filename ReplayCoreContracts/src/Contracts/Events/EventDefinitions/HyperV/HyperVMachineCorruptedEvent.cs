namespace Replay.Core.Contracts.Events.EventDefinitions.HyperV
{
    /// <summary>
    /// A Hyper-V virtual machine is corrupted.
    /// </summary>
    [Event(EventLevel.Error)]
    public class HyperVMachineCorruptedEvent : EventBase<HyperVEventDetailsInfo>
    {
    }
}
