/*
 * Defines a set of bit flags describing a machine's kind, platform and role. The flags are
 * combined with bitwise OR into one 64-bit value and carried by data contracts by member name.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.Serialization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Net;
using System.IO;
using Replay.Core.Contracts.Agents.Configuration;
using Replay.Core.Contracts.Transfer;
using Replay.Common.Contracts.Metadata;
using Replay.Core.Contracts.Repositories;
using Replay.Common.Contracts.CollectionDataContracts;
using Replay.Common.Contracts.Metadata.Storage;
using Replay.Common.Contracts.Metadata.VolumeGroups;
using Replay.Common.Contracts.Pairing;
using Replay.Common.Contracts.Transfer;
using Replay.Common.Contracts.ServiceHost;
using Replay.Agent.Contracts.Transfer;
using Replay.Core.Contracts.Replication.Status;
using Replay.Core.Contracts.Replication;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Contracts.Rollup;
using Replay.Core.Contracts.Settings;
using Replay.Common.Contracts.Metadata.Network;
using Replay.Common.Contracts.Metadata.Cluster;
using Replay.Common.Contracts.Metadata.System;
using Replay.Common.Contracts.Repositories;
using WCFClientBase;
using Replay.Common.Contracts.Virtualization.HyperV;

namespace Replay.Core.Contracts.Agents
{
    /// <summary>
    /// Each member is a distinct power of two from 1 up to 274877906944, so any set of them ORs
    /// together without clashes; for example, ClusterNode | HyperVServer is 4 | 8 = 12, and (12
    /// &amp; HyperVServer) != 0 tests for a single flag.
    /// </summary>
    [Flags]
    [DataContract(Name = "machineFlags", Namespace = "http://ralridor.com/management/api/2010/05")]
    public enum MachineFlags : long
    {
        /// <summary>
        /// Zero means no flag is set; Enum.HasFlag(None) is true for every value, so test for None
        /// with equality instead.
        /// </summary>
        [EnumMember]
        None = 0,

        [EnumMember]
        VirtualMachineHost = 1,

        /// <summary>
        /// Cluster and IsCluster, ClusterNode and IsClusterNode, and similar pairs are separate
        /// bits, so setting one does not set the other; check the exact member the reader expects.
        /// </summary>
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

        [EnumMember]
        Agent = 65536,

        [EnumMember]
        Agentless_Win2003System = 131072,

        [EnumMember]
        ClusterAgent = 262144,

        [EnumMember]
        ClusterController = 524288,

        [EnumMember]
        HyperV = 1048576,

        [EnumMember]
        IsCluster = 2097152,

        [EnumMember]
        IsEsxServer = 4194304,

        [EnumMember]
        IsFile = 8388608,

        [EnumMember]
        IsHyperVCluster = 16777216,

        [EnumMember]
        IsPartOfCluster = 33554432,

        [EnumMember]
        IsSmbMachine = 67108864,

        [EnumMember]
        IsTransferEncryption = 134217728,

        [EnumMember]
        IsVirtual = 268435456,

        [EnumMember]
        IsVirtualMachine = 536870912,

        [EnumMember]
        Node = 1073741824,

        [EnumMember]
        Protected = 2147483648,

        [EnumMember]
        UpDownGrade = 4294967296,

        [EnumMember]
        VirtualCenter = 8589934592,

        [EnumMember]
        VirtualEsx = 17179869184,

        [EnumMember]
        VirtualHyperV = 34359738368,

        [EnumMember]
        VmDr = 68719476736,

        [EnumMember]
        Vmware = 137438953472,

        /// <summary>
        /// The highest member; a new member would take 549755813888, the next free power of two,
        /// and must carry EnumMember to be serialized.
        /// </summary>
        [EnumMember]
        IsClusterNode = 274877906944,
    }
}
