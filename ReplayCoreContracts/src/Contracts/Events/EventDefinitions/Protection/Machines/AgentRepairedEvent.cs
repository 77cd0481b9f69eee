namespace Replay.Core.Contracts.Events.EventDefinitions.Protection.Machines
{
    /// <summary>
    /// A machine was repaired.
    /// </summary>
    [Event(EventLevel.Information)]
    public class AgentRepairedEvent : EventBase<ProtectionEventDetailsInfo>
    {
    }
}
