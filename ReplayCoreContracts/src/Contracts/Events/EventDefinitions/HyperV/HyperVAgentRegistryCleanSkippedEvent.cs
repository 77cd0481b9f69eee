namespace Replay.Core.Contracts.Events.EventDefinitions.HyperV
{
    /// <summary>
    /// The nightly clean of orphaned registry keys on a Hyper-V host was skipped.
    /// </summary>
    [Event(EventLevel.Warning)]
    public class HyperVAgentRegistryCleanSkippedEvent : EventBase<HyperVEventRegistryCleanDetailsInfo>
    {
    }
}
