namespace Replay.Core.Contracts.Events.EventDefinitions.HyperV
{
    /// <summary>
    /// A node of a Hyper-V cluster is not protected.
    /// </summary>
    [Event(EventLevel.Warning)]
    public class HyperVClusterNodeNotProtectedEvent : EventBase<HyperVEventClusterNodeNotProtectedDetailsInfo>
    {
    }
}
