namespace Replay.Core.Contracts.Events.EventDefinitions.HyperV
{
    /// <summary>
    /// The agent of a Hyper-V host can't be reached.
    /// </summary>
    [Event(EventLevel.Error)]
    public class HyperVAgentUnreachableEvent : EventBase<HyperVEventDetailsInfo>
    {
    }
}
