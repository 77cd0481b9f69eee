using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Common.Contracts.Metadata.Storage;

namespace Replay.Common.Contracts.Virtualization.HyperV.Protection
{
    /// <summary>
    /// How pausing or resuming the protection of one volume went: the error, and the agents that warned.
    /// </summary>
    [DataContract(Name = "actionOnVolumeResult", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class ActionOnVolumeResult
    {
        public ActionOnVolumeResult()
        {
            AgentIdsWithWarning = new List<string>();
        }

        [DataMember(Name = "volumeName")]
        public VolumeName VolumeName { get; set; }

        /// <summary>Why the action failed; null when it succeeded.</summary>
        [IgnoreDataMember]
        public Exception Exception { get; set; }

        [DataMember(Name = "agentIdsWithWarning")]
        public List<string> AgentIdsWithWarning { get; set; }

        public bool IsActionSucceeded
        {
            get { return Exception == null; }
        }
    }
}
