using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Replication
{
    [Serializable]
    [DataContract(Name = "remoteCoreSummaryInfo", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class RemoteCoreSummaryInfo
    {
        [DataMember(Name = "id")]
        public Guid Id { get; set; }

        [DataMember(Name = "hostName")]
        public string HostName { get; set; }

        [DataMember(Name = "version")]
        public Version Version { get; set; }

        [DataMember(Name = "isReplicationOnlyRepositorySupported")]
        public bool IsReplicationOnlyRepositorySupported { get; set; }
    }
}
