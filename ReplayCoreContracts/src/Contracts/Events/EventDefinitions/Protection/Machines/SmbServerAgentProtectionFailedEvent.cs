namespace Replay.Core.Contracts.Events.EventDefinitions.Protection.Machines
{
    /// <summary>
    /// An SMB server that holds files of protected Hyper-V machines could not be added to protection.
    /// </summary>
    [Event(EventLevel.Error)]
    public class SmbServerAgentProtectionFailedEvent : EventBase<EventDetailsInfo>
    {
    }
}
