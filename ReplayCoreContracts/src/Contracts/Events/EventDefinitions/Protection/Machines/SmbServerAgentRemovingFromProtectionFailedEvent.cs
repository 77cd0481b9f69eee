namespace Replay.Core.Contracts.Events.EventDefinitions.Protection.Machines
{
    /// <summary>
    /// A server that holds the SMB shares of protected Hyper-V machines could not be removed from protection.
    /// </summary>
    [Event(EventLevel.Error)]
    public class SmbServerAgentRemovingFromProtectionFailedEvent : EventBase<EventDetailsInfo>
    {
    }
}
