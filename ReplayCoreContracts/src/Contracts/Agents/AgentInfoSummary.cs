/*
 * Gives a lighter view of a protected machine for listings, with status, identity, snapshot times,
 * licensing and replication and repository summaries. It nests the same type for cluster nodes and
 * virtual machines, so one object can describe a tree of machines. NameForLog is the only computed
 * member, and it has no DataMember attribute, so it is never sent on the wire. Both nested lists
 * and the slave list start empty on construction.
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
    /// The contract name and namespace fix the wire element names; keep them unchanged for existing
    /// clients.
    /// </summary>
    [DataContract(Name = "agentInfoSummary", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class AgentInfoSummary
    {
        [DataMember(Name = "agentStatus")]
        public AgentStatus AgentStatus { get; set; }

        [DataMember(Name = "agentType")]
        public AgentType AgentType { get; set; }

        [DataMember(Name = "descriptor")]
        public AgentDescriptor Descriptor { get; set; }

        [DataMember(Name = "displayName")]
        public string DisplayName { get; set; }

        [DataMember(Name = "hasEncryptionKey")]
        public bool HasEncryptionKey { get; set; }

        [DataMember(Name = "id")]
        public Guid Id { get; set; }

        [DataMember(Name = "isCluster")]
        public bool IsCluster { get; set; }

        [DataMember(Name = "isLicenseExpired")]
        public bool IsLicenseExpired { get; set; }

        [DataMember(Name = "isProtectionPaused")]
        public bool IsProtectionPaused { get; set; }

        [DataMember(Name = "isSuitableForVirtualStandbyExport")]
        public bool IsSuitableForVirtualStandbyExport { get; set; }

        /// <summary>
        /// Nullable for a machine that has no snapshot yet, unlike NextSnapshot, which defaults to
        /// DateTime.MinValue.
        /// </summary>
        [DataMember(Name = "lastSnapshot")]
        public DateTime? LastSnapshot { get; set; }

        [DataMember(Name = "licenseStates")]
        public Replay.Core.Contracts.Licensing.AgentLicenseStates LicenseStates { get; set; }

        [DataMember(Name = "machineFlags")]
        public MachineFlags MachineFlags { get; set; }

        /// <summary>
        /// Formats the display name followed by "(id=" and the Guid under the invariant culture, so
        /// log lines read the same on every locale. For example, "web01" gives "web01(id=" plus the
        /// Guid's dashed form and ")". A null DisplayName leaves the prefix empty, because
        /// string.Format writes null as an empty string.
        /// </summary>
        public string NameForLog { get { return string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0}(id={1})", DisplayName, Id); } }

        [DataMember(Name = "nextSnapshot")]
        public DateTime NextSnapshot { get; set; }

        /// <summary>
        /// Recursive: each node is itself a summary and may hold further nodes or virtual machines,
        /// and nothing here limits the depth.
        /// </summary>
        [DataMember(Name = "nodesInfo")]
        public List<AgentInfoSummary> NodesInfo { get; set; } = new List<AgentInfoSummary>();

        [DataMember(Name = "parentAgentId")]
        public Guid ParentAgentId { get; set; }

        [DataMember(Name = "parentClusterId")]
        public Guid ParentClusterId { get; set; }

        [DataMember(Name = "pausedUntilUpgrade")]
        public bool PausedUntilUpgrade { get; set; }

        [DataMember(Name = "recoveryPointsOnly")]
        public bool RecoveryPointsOnly { get; set; }

        [DataMember(Name = "version")]
        public Version Version { get; set; }

        [DataMember(Name = "virtualMachinesInfo")]
        public List<AgentInfoSummary> VirtualMachinesInfo { get; set; } = new List<AgentInfoSummary>();

        [DataMember(Name = "masterCoreSummaryInfo")]
        public ReplicationCoreSummaryInfo MasterCoreSummaryInfo { get; set; }

        [DataMember(Name = "repositoryInfo")]
        public RepositorySummaryInfo RepositoryInfo { get; set; }

        /// <summary>
        /// Starts empty, so a machine with no slave cores reports an empty list rather than null
        /// unless a caller assigns null.
        /// </summary>
        [DataMember(Name = "slaveCoreSummaryInfo")]
        public List<ReplicationCoreSummaryInfo> SlaveCoreSummaryInfo { get; set; } = new List<ReplicationCoreSummaryInfo>();

        [DataMember(Name = "realId")]
        public Guid RealId { get; set; }
    }
}
