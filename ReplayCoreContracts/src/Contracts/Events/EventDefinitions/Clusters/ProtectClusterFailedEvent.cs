namespace Replay.Core.Contracts.Events.EventDefinitions.Clusters
{
    /// <summary>
    /// The protection of a cluster failed.
    /// </summary>
    [Event(EventLevel.Error)]
    public class ProtectClusterFailedEvent : EventBase<ProtectClusterFailedEventDetailsInfo>
    {
    }
}
