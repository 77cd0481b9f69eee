namespace Replay.Core.Contracts.Events.EventDefinitions.Protection.Machines
{
    /// <summary>
    /// A machine was added to protection.
    /// </summary>
    [Event(EventLevel.Information)]
    public class AgentAddedToProtectionEvent : EventBase<ProtectionEventDetailsInfo>
    {
    }
}
