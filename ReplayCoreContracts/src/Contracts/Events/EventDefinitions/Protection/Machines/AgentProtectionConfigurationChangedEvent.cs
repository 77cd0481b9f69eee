namespace Replay.Core.Contracts.Events.EventDefinitions.Protection.Machines
{
    /// <summary>
    /// The protection configuration of a machine was changed to fit the limits of the edition.
    /// </summary>
    [Event(EventLevel.Warning)]
    public class AgentProtectionConfigurationChangedEvent : EventBase<ProtectionEventDetailsInfo>
    {
    }
}
