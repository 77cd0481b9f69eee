namespace Replay.Core.Contracts.Events.EventDefinitions.Protection.Machines
{
    /// <summary>
    /// A server that holds the SMB shares of protected Hyper-V machines could not be protected.
    /// </summary>
    [Event(EventLevel.Error)]
    public class SmbServerAgentProtectionFailedEvent : EventBase<EventDetailsInfo>
    {
    }
}
