namespace Replay.Core.Contracts.Events.EventDefinitions.Clusters
{
    /// <summary>
    /// A cluster was protected.
    /// </summary>
    [Event(EventLevel.Information)]
    public class ProtectClusterCompletedEvent : EventBase<ProtectClusterCompletedEventDetailsInfo>
    {
    }
}
