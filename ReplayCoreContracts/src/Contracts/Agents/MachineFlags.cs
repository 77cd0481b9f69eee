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
    [Flags]
    [DataContract(Name = "machineFlags", Namespace = "http://ralridor.com/management/api/2010/05")]
    public enum MachineFlags
    {
        [EnumMember]
        None = 0,

        [EnumMember]
        VirtualMachineHost = 1,

        [EnumMember]
        Cluster = 2,

        [EnumMember]
        ClusterNode = 4,

        [EnumMember]
        HyperVServer = 8,

        [EnumMember]
        HyperVClusterNode = 16,

        [EnumMember]
        VmwareVm = 32,

        [EnumMember]
        HyperVVm = 64,

        [EnumMember]
        Windows2003System = 128,

        [EnumMember]
        IsLinux = 256,

        [EnumMember]
        RelatedSmbServerNode = 512,

        [EnumMember]
        AutoAgentDeployedServer = 1024,

        [EnumMember]
        Agentless = 2048,

        [EnumMember]
        StandaloneMachine = 4096,

        [EnumMember]
        DiscoverAsHyperVHost = 8192,

        [EnumMember]
        DeleteSMBServerWhenAllUsingVMDeleted = 16384,

        [EnumMember]
        EsxTransferLog = 32768,
    }
}
