using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.Serialization;
using Replay.Common.Contracts.Metadata.Network;
using Replay.Common.Contracts.Metadata.Cluster;
using Replay.Common.Contracts.Metadata.Storage;
using Replay.Common.Contracts.Metadata.Exchange;
using Replay.Common.Contracts.Metadata.Oracle;
using Replay.Common.Contracts.Metadata.Sql;

namespace Replay.Common.Contracts.Metadata
{
    [DataContract(Name = "agentMetadata", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class AgentMetadata : CommonMetadata
    {
        public AgentMetadata()
        {
            Volumes = new VolumesCollection();
        }

        [DataMember(Name = "agentFeatures")]
        public AgentFeatures AgentFeatures { get; set; }

        [DataMember(Name = "osVersion")]
        public Replay.Common.Contracts.Metadata.System.OperatingSystemFamily OSVersion { get; set; }

        [DataMember(Name = "osArchitecture")]
        public Replay.Common.Contracts.Metadata.System.ProcessorArchitecture OSArchitecture { get; set; }

        [DataMember(Name = "disks")]
        public Replay.Common.Contracts.Metadata.Storage.DisksCollection Disks { get; set; }


        [DataMember(Name = "fullyQualifiedDomainName")]
        public string FullyQualifiedDomainName { get; set; }

        [DataMember(Name = "hostName")]
        public string HostName { get; set; }

        [DataMember(Name = "hyperVInstalled")]
        public bool HyperVInstalled { get; set; }


        [DataMember(Name = "isCluster")]
        public bool IsCluster { get; set; }

        [DataMember(Name = "isClusterNode")]
        public bool IsClusterNode { get; set; }

        [DataMember(Name = "isEc2Instance")]
        public bool IsEc2Instance { get; set; }

        [DataMember(Name = "isExchangeInstalled")]
        public bool IsExchangeInstalled { get; set; }

        [DataMember(Name = "isLegacy")]
        public bool IsLegacy { get; set; }

        [DataMember(Name = "isOracleServerInstalled")]
        public bool IsOracleServerInstalled { get; set; }

        [DataMember(Name = "isSqlServerInstalled")]
        public bool IsSqlServerInstalled { get; set; }

        [DataMember(Name = "oSPath")]
        public string OSPath { get; set; }

        [DataMember(Name = "version")]
        public Version Version { get; set; }



        /// <summary>
        /// The servers that hold the machine's remote (SMB) virtual disks (Hyper-V virtual machines).
        /// </summary>
        [DataMember(Name = "relatedRemoteServers")]
        public Replay.Common.Contracts.CollectionDataContracts.StringCollection RelatedRemoteServers { get; set; }

        [DataMember(Name = "clusterMetadata")]
        public ClusterMetadata ClusterMetadata { get; set; }

        [DataMember(Name = "clusterType")]
        public ClusterTypes ClusterType { get; set; }

        [DataMember(Name = "exchangeMetadata")]
        public ExchangeMetadata ExchangeMetadata { get; set; }

        [DataMember(Name = "sqlMetadata")]
        public SqlMetadata SqlMetadata { get; set; }

        [DataMember(Name = "oracleMetadata")]
        public OracleMetadata OracleMetadata { get; set; }
        [DataMember(Name = "processors")]
        public Replay.Common.Contracts.Metadata.System.ProcessorCollection Processors { get; set; }
        [DataMember(Name = "hyperVServerMetadata")]
        public Replay.Common.Contracts.Virtualization.HyperV.HyperVServerSummary HyperVServerMetadata { get; set; }
        [DataMember(Name = "esxServerMetadata")]
        public Replay.Common.Contracts.Virtualization.ESXi.EsxServerSummary EsxServerMetadata { get; set; }
        [DataMember(Name = "biosType")]
        public Replay.Common.Contracts.Metadata.System.BiosType BiosType { get; set; }
        [DataMember(Name = "bcdMetadata")]
        public Replay.Common.Contracts.WmiApi.Environment.BcdStorageMetadata.BcdMetadata BcdMetadata { get; set; }
    }
}
