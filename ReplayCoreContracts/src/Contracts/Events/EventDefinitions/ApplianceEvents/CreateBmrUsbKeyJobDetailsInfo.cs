using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Events.EventDefinitions.ApplianceEvents
{
    /// <summary>
    /// Details of a recovery USB key job: where the key is written, and to which disk.
    /// </summary>
    [DataContract(Namespace = "http://replay.com/events")]
    public class CreateBmrUsbKeyJobDetailsInfo : EventDetailsInfo
    {
        public CreateBmrUsbKeyJobDetailsInfo()
        {
        }

        public CreateBmrUsbKeyJobDetailsInfo(string targetAccessPath, string targetDiskNumber)
        {
            TargetAccessPath = targetAccessPath;
            TargetDiskNumber = targetDiskNumber;
        }

        [DataMember]
        public string TargetAccessPath { get; set; }

        [DataMember]
        public string TargetDiskNumber { get; set; }
    }
}
