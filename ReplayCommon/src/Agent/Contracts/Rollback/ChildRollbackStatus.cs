using System.Runtime.Serialization;
using WCFClientBase;

namespace Replay.Agent.Contracts.Rollback
{
    /// <summary>
    /// The progress of the rollback of one volume or disk.
    /// </summary>
    [DataContract(Name = "childRollbackStatus", Namespace = "http://ralridor.com/management/api/2010/05")]
    [KnownType(typeof(VolumeRollbackStatus))]
    [KnownType(typeof(DiskRollbackStatus))]
    public class ChildRollbackStatus
    {
        [DataMember(Name = "isRunning")]
        public bool IsRunning { get; set; }

        [DataMember(Name = "isFinished")]
        public bool IsFinished { get; set; }

        [DataMember(Name = "totalBytesToRestore")]
        public ulong TotalBytesToRestore { get; set; }

        [DataMember(Name = "bytesRestoredSoFar")]
        public ulong BytesRestoredSoFar { get; set; }

        /// <summary>Why the rollback failed; null while it runs or when it succeeded.</summary>
        [DataMember(Name = "failureReason")]
        public ServerError FailureReason { get; set; }
    }
}
