using System;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.PushInstall
{
    /// <summary>
    /// A progress message of an agent deploy.
    /// </summary>
    [DataContract(Name = "deployStatus", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class DeployStatus
    {
        [DataMember(Name = "deployAction")]
        public DeployAction DeployAction { get; set; }

        [DataMember(Name = "lastReceiveTime")]
        public DateTime LastReceiveTime { get; set; }

        [DataMember(Name = "messageType")]
        public InstallMessageType MessageType { get; set; }

        /// <summary>Gets or sets the progress in percent.</summary>
        [DataMember(Name = "progress")]
        public int Progress { get; set; }

        [DataMember(Name = "message")]
        public string Message { get; set; }
    }
}
