namespace Replay.Core.Contracts.Events.EventDefinitions.AutoUpdate
{
    /// <summary>
    /// A newer version of the Core is available.
    /// </summary>
    [Event(EventLevel.Information, Scope = EventScope.Local)]
    public class UpdateFoundEvent : EventBase<AutoUpdateEventDetailsInfo>
    {
    }
}
