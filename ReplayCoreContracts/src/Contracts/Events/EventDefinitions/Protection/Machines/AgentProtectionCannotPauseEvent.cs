namespace Replay.Core.Contracts.Events.EventDefinitions.Protection.Machines
{
    /// <summary>
    /// The protection of a machine cannot be paused.
    /// </summary>
    [Event(EventLevel.Warning)]
    public class AgentProtectionCannotPauseEvent : EventBase<ProtectionEventDetailsInfo>
    {
    }
}
