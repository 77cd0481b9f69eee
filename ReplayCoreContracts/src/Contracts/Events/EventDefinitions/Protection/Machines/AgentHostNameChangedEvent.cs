namespace Replay.Core.Contracts.Events.EventDefinitions.Protection.Machines
{
    /// <summary>
    /// The host name of a machine was changed.
    /// </summary>
    [Event(EventLevel.Information)]
    public class AgentHostNameChangedEvent : EventBase<ProtectionEventDetailsInfo>
    {
    }
}
