namespace Replay.Core.Contracts.Events.EventDefinitions.Protection.Machines
{
    /// <summary>
    /// The repository of a machine was changed.
    /// </summary>
    [Event(EventLevel.Information)]
    public class AgentRepositoryChangedEvent : EventBase<ProtectionEventDetailsInfo>
    {
    }
}
