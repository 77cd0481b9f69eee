using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.Serialization;
using Replay.Common.Contracts.Metadata.Network;
using Replay.Common.Contracts.Metadata.Storage;
using Replay.Common.Contracts.Metadata.Cluster;
using Replay.Common.Contracts.Metadata.System;
using Replay.Common.Contracts.Metadata.VolumeGroups;
using Replay.Common.Contracts.CollectionDataContracts;
using Replay.Common.Contracts.Repositories;
using WCFClientBase;
using Replay.Common.Contracts.Virtualization.HyperV;

namespace Replay.Common.Contracts.Metadata
{
    [DataContract(Name = "agentSummaryMetadata", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class AgentSummaryMetadata : CommonSummaryMetadata
    {
        [DataMember(Name = "clusterMetadata")]
        public Replay.Common.Contracts.Metadata.Cluster.ClusterMetadata ClusterMetadata { get; set; }

        [DataMember(Name = "osVersion")]
        public OperatingSystemFamily OSVersion { get; set; }

        [DataMember(Name = "osArchitecture")]
        public ProcessorArchitecture OSArchitecture { get; set; }

        [DataMember(Name = "physicalMemory")]
        public ulong PhysicalMemory { get; set; }

        [DataMember(Name = "disks")]
        public DisksCollection Disks { get; set; }

        [DataMember(Name = "exchangeMetadata")]
        public Exchange.ExchangeMetadata ExchangeMetadata { get; set; }


        [DataMember(Name = "hostName")]
        public string HostName { get; set; }

        [DataMember(Name = "oSPath")]
        public string OSPath { get; set; }

        [DataMember(Name = "isExchangeInstalled")]
        public bool IsExchangeInstalled { get; set; }

        [DataMember(Name = "isSqlServerInstalled")]
        public bool IsSqlServerInstalled { get; set; }


        [DataMember(Name = "sqlSummaryMetadata")]
        public Sql.SqlSummaryMetadata SqlSummaryMetadata { get; set; }
        [DataMember(Name = "hyperVServerMetadata")]
        public Replay.Common.Contracts.Virtualization.HyperV.HyperVServerSummary HyperVServerMetadata { get; set; }
        [DataMember(Name = "esxServerMetadata")]
        public Replay.Common.Contracts.Virtualization.ESXi.EsxServerSummary EsxServerMetadata { get; set; }
    }
}
