using System.Runtime.Serialization;
using WCFClientBase;

namespace Replay.Agent.Contracts.Rollback
{
    /// <summary>
    /// The progress of the mount or dismount that an agent does around a rollback.
    /// </summary>
    [DataContract(Name = "mountDismountStatus", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class MountDismountStatus
    {
        [DataMember(Name = "isRunning")]
        public bool IsRunning { get; set; }

        [DataMember(Name = "isFinished")]
        public bool IsFinished { get; set; }

        [DataMember(Name = "failureReason")]
        public ServerError FailureReason { get; set; }
    }
}
