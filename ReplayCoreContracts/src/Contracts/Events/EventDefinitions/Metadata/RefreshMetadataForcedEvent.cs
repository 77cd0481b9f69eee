namespace Replay.Core.Contracts.Events.EventDefinitions.Metadata
{
    /// <summary>
    /// A refresh of the metadata of a machine was forced.
    /// </summary>
    [Event(EventLevel.Information)]
    public class RefreshMetadataForcedEvent : EventBase<MetadataEventDetailsInfo>
    {
    }
}
