using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Transfer.TransferSchedule
{
    /// <summary>
    /// One entry of a day's transfer agenda.
    /// </summary>
    [DataContract(Name = "transferScheduleItem", Namespace = "http://ralridor.com/management/api/2010/05")]
    [KnownType(typeof(IntervalTransferScheduleItem))]
    public abstract class TransferScheduleItem
    {
    }
}
