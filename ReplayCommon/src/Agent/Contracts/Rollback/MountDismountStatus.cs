using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Common.Contracts.Rollback;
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

        /// <summary>The result of each database, once the operation is finished.</summary>
        [DataMember(Name = "mountDismountResults")]
        public List<MountDismountResult> MountDismountResults
        {
            // A status read without the member (the serializer runs no constructor) still gives a list.
            get { return _mountDismountResults ?? (_mountDismountResults = new List<MountDismountResult>()); }
            set { _mountDismountResults = value; }
        }

        private List<MountDismountResult> _mountDismountResults;
    }
}
