namespace Replay.Core.Contracts.Events.EventDefinitions.Protection.Machines
{
    /// <summary>
    /// The software on a machine is much older than the Core.
    /// </summary>
    [Event(EventLevel.Warning)]
    public class AgentVersionMuchOlderEvent : EventBase<ProtectionEventDetailsInfo>
    {
    }
}
