namespace Replay.Core.Contracts.Events.EventDefinitions.Protection.Machines
{
    /// <summary>
    /// The credentials of a machine were changed.
    /// </summary>
    [Event(EventLevel.Information)]
    public class AgentCredentialsChangedEvent : EventBase<ProtectionEventDetailsInfo>
    {
    }
}
