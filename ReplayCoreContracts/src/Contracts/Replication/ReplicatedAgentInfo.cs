using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Replication
{
    [Serializable]
    [DataContract(Name = "replicatedAgentInfo", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class ReplicatedAgentInfo
    {
        [DataMember(Name = "id")]
        public Guid Id { get; set; }

        [DataMember(Name = "displayName")]
        public string DisplayName { get; set; }


        [DataMember(Name = "hostUri")]
        public string HostUri { get; set; }

        [DataMember(Name = "hostName")]
        public string HostName { get; set; }
    }
}
