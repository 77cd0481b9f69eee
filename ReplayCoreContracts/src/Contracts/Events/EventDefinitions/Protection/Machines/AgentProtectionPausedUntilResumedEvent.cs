namespace Replay.Core.Contracts.Events.EventDefinitions.Protection.Machines
{
    /// <summary>
    /// The protection of a machine was paused until it is resumed.
    /// </summary>
    [Event(EventLevel.Information)]
    public class AgentProtectionPausedUntilResumedEvent : EventBase<ProtectionEventDetailsInfo>
    {
    }
}
