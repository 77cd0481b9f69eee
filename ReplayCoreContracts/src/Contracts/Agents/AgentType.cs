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
        ClusterAgent,

        [EnumMember]
        ClusterAgent2019,

        [EnumMember]
        ClusterNodeAgent,

        [EnumMember]
        ClusterQuorum,

        [EnumMember]
        ClusterType,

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
        Hv,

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
        Protected,

        [EnumMember]
        ProxyAgent,

        [EnumMember]
        Recovery,

        [EnumMember]
        RecoveryPointsBackup,

        [EnumMember]
        Remote,

        [EnumMember]
        ReplicatedReceiver,

        [EnumMember]
        ReplicatedSender,

        [EnumMember]
        Replication,

        [EnumMember]
        ReplicationSource,

        [EnumMember]
        SeamlessFailover,

        [EnumMember]
        Server,

        [EnumMember]
        ServiceProvider,

        [EnumMember]
        SlaveAgent,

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
        Default,

        [EnumMember]
        Component,

        [EnumMember]
        ExchangeMailboxRestore,

        [EnumMember]
        VSphereMailboxRestore,

        // The names the agent and agent client factories give the agentless virtual machines.
        EsxVm = EsxVirtualMachine,

        HyperVVm = HyperVVirtualMachine,
    }
}
