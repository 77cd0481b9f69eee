using System.Runtime.Serialization;
using Replay.Core.Contracts.DedupeVolumeManager;

namespace Replay.Core.Implementation.RecoveryPoints.Checks
{
    /// <summary>
    /// One index record of a volume image that the repository failed to read: the record, the code the repository
    /// gave and the block offset whose index entry points at it.
    /// </summary>
    [DataContract(Name = "failedDvmRecordReport", Namespace = "http://ralridor.example/management/api/2010/05")]
    public class FailedDvmRecordReport
    {
        [DataMember(Name = "recordId")]
        public ulong RecordId { get; set; }

        [DataMember(Name = "errorCode")]
        public ResultCodes ErrorCode { get; set; }

        [DataMember(Name = "dataBlockOffset")]
        public ulong DataBlockOffset { get; set; }
    }
}
