namespace Replay.Core.Contracts.Events.EventDefinitions.VSphere
{
    /// <summary>
    /// A datastore that holds a protected virtual machine is nearly full, so its snapshots may fail.
    /// </summary>
    [Event(EventLevel.Warning)]
    public class EsxDatastoreFullWarningEvent : EventBase<EsxDatastoreFreeSpaceEventDetailsInfo>
    {
    }
}
