using System;
using Replay.Common.Contracts.Repositories;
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

        /// <summary>
        /// The kind of repository that keeps the machine's recovery points on that Core (direct O3E replication needs O3E on both sides).
        /// </summary>
        [DataMember(Name = "repositoryType")]
        public RepositoryType RepositoryType { get; set; }
    }
}
