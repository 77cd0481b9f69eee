namespace Replay.Core.Contracts.Events.EventDefinitions.Protection.Machines
{
    /// <summary>
    /// The status of a machine changed.
    /// </summary>
    [Event(EventLevel.Information)]
    public class AgentStatusChangedEvent : EventBase<ProtectionEventDetailsInfo>
    {
    }
}
