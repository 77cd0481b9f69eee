namespace Replay.Core.Contracts.Events.EventDefinitions.Protection.Machines
{
    /// <summary>
    /// The display name of a machine was changed.
    /// </summary>
    [Event(EventLevel.Information)]
    public class AgentDisplayNameChangedEvent : EventBase<ProtectionEventDetailsInfo>
    {
    }
}
