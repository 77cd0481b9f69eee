namespace Replay.Core.Contracts.Events.EventDefinitions.Clusters
{
    /// <summary>
    /// The protection of a cluster node failed.
    /// </summary>
    [Event(EventLevel.Error)]
    public class ProtectClusterNodeFailedEvent : EventBase<ProtectClusterNodeFailedEventDetailsInfo>
    {
    }
}
