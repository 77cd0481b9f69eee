namespace Replay.Core.Contracts.Events.EventDefinitions.Protection.Machines
{
    /// <summary>
    /// The port of a machine was changed.
    /// </summary>
    [Event(EventLevel.Information)]
    public class AgentPortChangedEvent : EventBase<ProtectionEventDetailsInfo>
    {
    }
}
