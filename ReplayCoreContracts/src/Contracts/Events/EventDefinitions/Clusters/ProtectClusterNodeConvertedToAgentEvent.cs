namespace Replay.Core.Contracts.Events.EventDefinitions.Clusters
{
    /// <summary>
    /// A cluster node was converted to a standalone protected machine.
    /// </summary>
    [Event(EventLevel.Information)]
    public class ProtectClusterNodeConvertedToAgentEvent : EventBase<ProtectClusterCompletedEventDetailsInfo>
    {
    }
}
