namespace Replay.Core.Contracts.Events.EventDefinitions.Clusters
{
    /// <summary>
    /// A protected machine was converted to a cluster node.
    /// </summary>
    [Event(EventLevel.Information)]
    public class ProtectAgentConvertedToClusterNodeEvent : EventBase<ProtectClusterCompletedEventDetailsInfo>
    {
    }
}
