namespace Replay.Core.Contracts.Events.EventDefinitions.Protection.Machines
{
    /// <summary>
    /// The protection configuration of a machine was set.
    /// </summary>
    [Event(EventLevel.Information)]
    public class AgentProtectionConfigurationSetEvent : EventBase<ProtectionEventDetailsInfo>
    {
    }
}
