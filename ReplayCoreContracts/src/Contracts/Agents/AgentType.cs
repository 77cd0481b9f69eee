using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.Serialization;
using System.Threading;
using System.Threading.Tasks;
using System.Net;
using Replay.Common.Contracts.Metadata;

namespace Replay.Core.Contracts.Agents
{
    [DataContract(Name = "agentType", Namespace = "http://ralridor.com/management/api/2010/05")]
    public enum AgentType
    {
        [EnumMember]
        Unknown,

        [EnumMember]
        ProtectedAgent,

        [EnumMember]
        RecoveryPointsOnly,

        [EnumMember]
        Replicated,

        [EnumMember]
        Failover,

        [EnumMember]
        PendingFailover,

        [EnumMember]
        EsxServer,

        [EnumMember]
        EsxVirtualMachine,

        [EnumMember]
        HyperVServer,

        [EnumMember]
        HyperVVirtualMachine,

        [EnumMember]
        HyperVCluster,

        [EnumMember]
        Cluster,

        [EnumMember]
        ClusterNode,
    }
}
