namespace Replay.Core.Contracts.Events.EventDefinitions.Metadata
{
    /// <summary>
    /// A refresh of the Oracle metadata of a machine was forced.
    /// </summary>
    [Event(EventLevel.Information)]
    public class RefreshOracleMetadataForcedEvent : EventBase<MetadataEventDetailsInfo>
    {
    }
}
