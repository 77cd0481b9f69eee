namespace Replay.Core.Contracts.Events.EventDefinitions.Protection.Machines
{
    /// <summary>
    /// An SMB server agent could not be removed from protection.
    /// </summary>
    [Event(EventLevel.Error)]
    public class SmbServerAgentRemovingFromProtectionFailedEvent : EventBase<EventDetailsInfo>
    {
    }
}
