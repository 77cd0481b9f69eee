namespace Replay.Core.Contracts.Events.EventDefinitions.Protection.Machines
{
    /// <summary>
    /// The protection of a machine was paused for a period.
    /// </summary>
    [Event(EventLevel.Information)]
    public class AgentProtectionPausedForPeriodEvent : EventBase<ProtectionForPeriodEventDetailsInfo>
    {
    }
}
