/*
 * Data contract describing a protected machine: its features, operating system, disks, names,
 * cluster role, application metadata and virtualization summaries. It extends CommonMetadata, and
 * the Order values fix the element order within this class's part of the serialized form. Two
 * flags are derived: IsExchangeInstalled and IsSqlServerInstalled each OR a stored field with the
 * matching flag of the nested metadata. So a sender that fills only ExchangeMetadata or
 * SqlMetadata still reads as true.
 */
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
            // Only Volumes is created here, and DataContractSerializer does not run constructors.
            // So after deserialization Volumes comes only from the data, and Disks, Processors and
            // RelatedRemoteServers stay null unless sent.
            Volumes = new VolumesCollection();
        }

        /// <summary>
        /// A bit combination of AgentFeatures values; it is None (0) when nothing is set.
        /// </summary>
        [DataMember(Name = "agentFeatures", Order = 1)]
        public AgentFeatures AgentFeatures { get; set; }

        [DataMember(Name = "osVersion", Order = 2)]
        public Replay.Common.Contracts.Metadata.System.OperatingSystemFamily OSVersion { get; set; }

        [DataMember(Name = "osArchitecture", Order = 3)]
        public Replay.Common.Contracts.Metadata.System.ProcessorArchitecture OSArchitecture { get; set; }

        [DataMember(Name = "disks", Order = 4)]
        public Replay.Common.Contracts.Metadata.Storage.DisksCollection Disks { get; set; }


        [DataMember(Name = "fullyQualifiedDomainName", Order = 5)]
        public string FullyQualifiedDomainName { get; set; }

        [DataMember(Name = "hostName", Order = 6)]
        public string HostName { get; set; }

        [DataMember(Name = "hyperVInstalled", Order = 7)]
        public bool HyperVInstalled { get; set; }


        [DataMember(Name = "isCluster", Order = 8)]
        public bool IsCluster { get; set; }

        [DataMember(Name = "isClusterNode", Order = 9)]
        public bool IsClusterNode { get; set; }

        [DataMember(Name = "isEc2Instance", Order = 10)]
        public bool IsEc2Instance { get; set; }

        /// <summary>
        /// These hold only what the setters received; the getters below also consult the nested
        /// metadata.
        /// </summary>
        private bool _isExchangeInstalled;
        private bool _isSqlServerInstalled;

        /// <summary>Set (by an agent), or read from the Exchange metadata (the Core sets only that for a machine without an agent).</summary>
        [DataMember(Name = "isExchangeInstalled", Order = 11)]
        public bool IsExchangeInstalled
        {
            // True if the field is set or ExchangeMetadata reports Exchange. For example, with the
            // field false and ExchangeMetadata.IsExchangeInstalled true, the result is true.
            // Setting false cannot hide a true from ExchangeMetadata.
            get { return _isExchangeInstalled || (ExchangeMetadata != null && ExchangeMetadata.IsExchangeInstalled); }
            // Serialization writes the getter's combined value. After a round trip, the field
            // itself holds that combined result.
            set { _isExchangeInstalled = value; }
        }

        [DataMember(Name = "isLegacy", Order = 12)]
        public bool IsLegacy { get; set; }

        [DataMember(Name = "isOracleServerInstalled", Order = 13)]
        public bool IsOracleServerInstalled { get; set; }

        /// <summary>Set (by an agent), or read from the SQL metadata (the Core sets only that for a machine without an agent).</summary>
        [DataMember(Name = "isSqlServerInstalled", Order = 14)]
        public bool IsSqlServerInstalled
        {
            // Same rule as IsExchangeInstalled: a null SqlMetadata leaves only the stored field.
            // The field false with SqlMetadata.IsSqlServerInstalled true still gives true.
            get { return _isSqlServerInstalled || (SqlMetadata != null && SqlMetadata.IsSqlServerInstalled); }
            set { _isSqlServerInstalled = value; }
        }

        [DataMember(Name = "oSPath", Order = 15)]
        public string OSPath { get; set; }

        [DataMember(Name = "version", Order = 16)]
        public Version Version { get; set; }



        /// <summary>
        /// The servers that hold the machine's remote (SMB) virtual disks (Hyper-V virtual machines).
        /// </summary>
        [DataMember(Name = "relatedRemoteServers", Order = 17)]
        public Replay.Common.Contracts.CollectionDataContracts.StringCollection RelatedRemoteServers { get; set; }

        /// <summary>
        /// Filled along with ClusterType when the machine belongs to a cluster; it stays null
        /// otherwise.
        /// </summary>
        [DataMember(Name = "clusterMetadata", Order = 18)]
        public ClusterMetadata ClusterMetadata { get; set; }

        [DataMember(Name = "clusterType", Order = 19)]
        public ClusterTypes ClusterType { get; set; }

        [DataMember(Name = "exchangeMetadata", Order = 20)]
        public ExchangeMetadata ExchangeMetadata { get; set; }

        [DataMember(Name = "sqlMetadata", Order = 21)]
        public SqlMetadata SqlMetadata { get; set; }

        [DataMember(Name = "oracleMetadata", Order = 22)]
        public OracleMetadata OracleMetadata { get; set; }
        [DataMember(Name = "processors", Order = 23)]
        public Replay.Common.Contracts.Metadata.System.ProcessorCollection Processors { get; set; }
        [DataMember(Name = "hyperVServerMetadata", Order = 24)]
        public Replay.Common.Contracts.Virtualization.HyperV.HyperVServerSummary HyperVServerMetadata { get; set; }
        [DataMember(Name = "esxServerMetadata", Order = 25)]
        public Replay.Common.Contracts.Virtualization.ESXi.EsxServerSummary EsxServerMetadata { get; set; }
        [DataMember(Name = "biosType", Order = 26)]
        public Replay.Common.Contracts.Metadata.System.BiosType BiosType { get; set; }
        /// <summary>
        /// Highest Order, so its element comes last within this class's members.
        /// </summary>
        [DataMember(Name = "bcdMetadata", Order = 27)]
        public Replay.Common.Contracts.WmiApi.Environment.BcdStorageMetadata.BcdMetadata BcdMetadata { get; set; }
    }
}
