/*
 * Summary of a protected agent: cluster, OS, memory, disks and the Exchange, SQL, Hyper-V and ESX
 * summaries. Inherited members (id, volumes, virtual machine type) serialize before these, which
 * then follow their Order values. Each of the two installed flags combines an explicitly set value
 * with what its Exchange or SQL summary shows, so it reads true whenever either source says so.
 */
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
        [DataMember(Name = "clusterMetadata", Order = 1)]
        public Replay.Common.Contracts.Metadata.Cluster.ClusterMetadata ClusterMetadata { get; set; }

        [DataMember(Name = "osVersion", Order = 2)]
        public OperatingSystemFamily OSVersion { get; set; }

        [DataMember(Name = "osArchitecture", Order = 3)]
        public ProcessorArchitecture OSArchitecture { get; set; }

        [DataMember(Name = "physicalMemory", Order = 4)]
        public ulong PhysicalMemory { get; set; }

        [DataMember(Name = "disks", Order = 5)]
        public DisksCollection Disks { get; set; }

        [DataMember(Name = "exchangeMetadata", Order = 6)]
        public Exchange.ExchangeMetadata ExchangeMetadata { get; set; }


        [DataMember(Name = "hostName", Order = 7)]
        public string HostName { get; set; }

        [DataMember(Name = "oSPath", Order = 8)]
        public string OSPath { get; set; }

        /// <summary>
        /// Holds only the value last given to the setter; the getter ORs it with the Exchange
        /// metadata, so setting false never hides an installed Exchange.
        /// </summary>
        private bool _isExchangeInstalled;
        private bool _isSqlServerInstalled;

        /// <summary>Set, or read from the summary's Exchange metadata (the Core's summary builder sets only that).</summary>
        [DataMember(Name = "isExchangeInstalled", Order = 9)]
        public bool IsExchangeInstalled
        {
            // E.g. a false field with ExchangeMetadata.IsExchangeInstalled true gives true; with
            // ExchangeMetadata null only the field counts. Serialization writes this combined
            // value, so the receiving side stores it in its field.
            get { return _isExchangeInstalled || (ExchangeMetadata != null && ExchangeMetadata.IsExchangeInstalled); }
            set { _isExchangeInstalled = value; }
        }

        /// <summary>Set, or read from the summary's SQL instances (the Core's summary builder sets only those).</summary>
        [DataMember(Name = "isSqlServerInstalled", Order = 10)]
        public bool IsSqlServerInstalled
        {
            // Reads true with 2 SQL instances even when the field is false; a null summary, a null
            // list or an empty list falls back to the field.
            get { return _isSqlServerInstalled || (SqlSummaryMetadata != null && SqlSummaryMetadata.Instances != null && SqlSummaryMetadata.Instances.Count > 0); }
            set { _isSqlServerInstalled = value; }
        }


        [DataMember(Name = "sqlSummaryMetadata", Order = 11)]
        public Sql.SqlSummaryMetadata SqlSummaryMetadata { get; set; }
        [DataMember(Name = "hyperVServerMetadata", Order = 12)]
        public Replay.Common.Contracts.Virtualization.HyperV.HyperVServerSummary HyperVServerMetadata { get; set; }
        [DataMember(Name = "esxServerMetadata", Order = 13)]
        public Replay.Common.Contracts.Virtualization.ESXi.EsxServerSummary EsxServerMetadata { get; set; }
    }
}
