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
    [DataContract(Name = "agentType", Namespace = "http://ralridor.com/management/api/2010/05")]
    public enum AgentType
    {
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

        [EnumMember]
        Agent,

        [EnumMember]
        AgentlessHyperVVirtualMachine,

        [EnumMember]
        BackupAgent,

        [EnumMember]
        BackupRecoveryPointsServer,

        [EnumMember]
        CloudDirectorAgent,

        [EnumMember]
        ClusterAgent2019,

        [EnumMember]
        ClusterQuorum,

        [EnumMember]
        Core,

        [EnumMember]
        Csv,

        [EnumMember]
        EsxHostAgent,

        [EnumMember]
        ESXiInstant,

        [EnumMember]
        ESXServer,

        [EnumMember]
        EsxServer_35_55,

        [EnumMember]
        ESXVCenter,

        [EnumMember]
        Exchange,

        [EnumMember]
        ExchangeMonitoringServiceProxy,

        [EnumMember]
        FileSystem,

        [EnumMember]
        Group,

        [EnumMember]
        Hyperv,

        [EnumMember]
        HyperVAgent,

        [EnumMember]
        HyperVCluster2012R2,

        [EnumMember]
        HyperVClusterNode2012R2,

        [EnumMember]
        HyperVHostFtbu,

        [EnumMember]
        HyperVInstant,

        [EnumMember]
        HyperVManagerAgent,

        [EnumMember]
        Local,

        [EnumMember]
        MailboxRestore,

        [EnumMember]
        MasterReplication,

        [EnumMember]
        MasterTarget,

        [EnumMember]
        MsSqlFci,

        [EnumMember]
        NimbleStorage,

        [EnumMember]
        OracleRac,

        [EnumMember]
        PhantomVM,

        [EnumMember]
        Physical,

        [EnumMember]
        ProcesServer,

        [EnumMember]
        ProxyAgent,

        [EnumMember]
        Recovery,

        [EnumMember]
        RecoveryPointsBackup,

        [EnumMember]
        Remote,

        [EnumMember]
        Replication,

        [EnumMember]
        ReplicationSource,

        [EnumMember]
        ServiceProvider,

        [EnumMember]
        SlaveReplication,

        [EnumMember]
        Sql,

        [EnumMember]
        StandardPlatformAgent,

        [EnumMember]
        StorageArray,

        [EnumMember]
        System,

        [EnumMember]
        VcdVm,

        [EnumMember]
        Vddk,

        [EnumMember]
        Virtual,

        [EnumMember]
        VirtualCluster,

        [EnumMember]
        VirtualExchange,

        [EnumMember]
        VirtualFileSystem,

        [EnumMember]
        VirtualMachine,

        [EnumMember]
        VirtualMachineHyperVAgent,

        [EnumMember]
        VirtualMachines,

        [EnumMember]
        VirtualProtectedApplication,

        [EnumMember]
        VirtualSharePoint,

        [EnumMember]
        VirtualSqlServer,

        [EnumMember]
        VmMsft,

        [EnumMember]
        VmMsftHost,

        [EnumMember]
        VmWare,

        [EnumMember]
        VSphere,

        [EnumMember]
        VSphereFtbu,

        [EnumMember]
        VsphereServer,

        [EnumMember]
        VSS,

        [EnumMember]
        Web,

        [EnumMember]
        Windows,

        [EnumMember]
        Component,

        [EnumMember]
        ExchangeMailboxRestore,

        [EnumMember]
        VSphereMailboxRestore,

        // The names the agent and agent client factories give the agentless virtual machines.
        EsxVm = EsxVirtualMachine,

        HyperVVm = HyperVVirtualMachine,

        // The names the agents, the agent factory and the services give one kind of machine: a protected machine
        // (a failed-over machine becomes one, as does a node taken out of its cluster; a machine of a kind not yet
        // known is one), a machine failed over to this Core, a machine replicated to this Core (and one whose
        // failover is pending), a cluster, a cluster node, a Hyper-V cluster.
        Unknown = ProtectedAgent,

        Server = ProtectedAgent,

        Protected = ProtectedAgent,

        Default = ProtectedAgent,

        SeamlessFailover = Failover,

        ReplicatedReceiver = Replicated,

        SlaveAgent = Replicated,

        ReplicatedSender = PendingFailover,

        ClusterAgent = Cluster,

        ClusterType = Cluster,

        ClusterNodeAgent = ClusterNode,

        Hv = HyperVCluster,
    }
}
