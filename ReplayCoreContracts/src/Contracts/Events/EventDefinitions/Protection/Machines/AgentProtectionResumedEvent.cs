namespace Replay.Core.Contracts.Events.EventDefinitions.Protection.Machines
{
    /// <summary>
    /// The protection of a machine was resumed.
    /// </summary>
    [Event(EventLevel.Information)]
    public class AgentProtectionResumedEvent : EventBase<ProtectionEventDetailsInfo>
    {
    }
}
