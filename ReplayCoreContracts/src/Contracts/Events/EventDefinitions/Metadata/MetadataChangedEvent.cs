namespace Replay.Core.Contracts.Events.EventDefinitions.Metadata
{
    /// <summary>
    /// The metadata of a machine changed.
    /// </summary>
    [Event(EventLevel.Information)]
    public class MetadataChangedEvent : EventBase<MetadataEventDetailsInfo>
    {
    }
}
