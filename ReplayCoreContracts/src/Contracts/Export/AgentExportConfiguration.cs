/*
 * Serializable export setup of one agent: its virtual machine sizing, the volumes to export, the
 * target location, pause state and standby status. The three methods are plain accessors over
 * properties, and serialization includes only the properties marked DataMember.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.Serialization;
using Replay.Common.Contracts.Virtualization;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.Agents.Configuration;
using Replay.Core.Contracts.Transfer;
using Replay.Core.Contracts.Replication.Status;
using Replay.Core.Contracts.Replication;
using Replay.Core.Contracts.Repositories;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Contracts.Rollup;
using Replay.Core.Contracts.Settings;
using Replay.Common.Contracts.Metadata;
using Replay.Common.Contracts.Metadata.Storage;
using Replay.Common.Contracts.Metadata.Network;
using Replay.Common.Contracts.Metadata.Cluster;
using Replay.Common.Contracts.Metadata.System;
using Replay.Common.Contracts.Metadata.VolumeGroups;
using Replay.Common.Contracts.CollectionDataContracts;
using Replay.Common.Contracts.Repositories;
using WCFClientBase;
using Replay.Common.Contracts.Virtualization.HyperV;

namespace Replay.Core.Contracts.Export
{
    [DataContract(Name = "agentExportConfiguration", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class AgentExportConfiguration
    {
        [DataMember(Name = "agentDisplayName")]
        public string AgentDisplayName { get; set; }

        [DataMember(Name = "agentId")]
        public Guid AgentId { get; set; }

        /// <summary>
        /// CoresPerCpu and CpuCount are unsigned, so neither can be negative.
        /// </summary>
        [DataMember(Name = "coresPerCpu")]
        public uint CoresPerCpu { get; set; }

        [DataMember(Name = "cpuCount")]
        public uint CpuCount { get; set; }

        /// <summary>
        /// The volumes of the agent that are included in the export.
        /// </summary>
        [DataMember(Name = "exportedVolumeNames")]
        public VolumeNameCollection ExportedVolumeNames { get; set; }

        /// <summary>
        /// Whether the export is allowed for this agent.
        /// </summary>
        [DataMember(Name = "isAllowed")]
        public bool IsAllowed { get; set; }

        [DataMember(Name = "pausedPermanently")]
        public bool PausedPermanently { get; set; }

        /// <summary>
        /// IsPausedPermanently and SetPausedPermanently only read and write PausedPermanently; they
        /// hold no other logic.
        /// </summary>
        public bool IsPausedPermanently() { return PausedPermanently; }

        public void SetPausedPermanently(bool pausedPermanently) { PausedPermanently = pausedPermanently; }

        /// <summary>
        /// The amount is in megabytes, for example 4096 for 4 GiB.
        /// </summary>
        [DataMember(Name = "ramInMegabytes")]
        public uint RamInMegabytes { get; set; }

        /// <summary>Where the agent's virtual machine is exported to.</summary>
        [DataMember(Name = "location")]
        public VirtualMachineLocation Location { get; set; }

        /// <summary>
        /// Host name of the agent, kept beside its display name and id.
        /// </summary>
        [DataMember(Name = "agentHostName")]
        public string AgentHostName { get; set; }

        /// <summary>When the configuration was first set; older ones win when a limit pauses some.</summary>
        [DataMember(Name = "creationDate")]
        public DateTime CreationDate { get; set; }

        /// <summary>
        /// Returns CreationDate unchanged.
        /// </summary>
        public DateTime CreatedDate() { return CreationDate; }

        /// <summary>
        /// Current virtual standby state of this export.
        /// </summary>
        [DataMember(Name = "virtualStandbyStatus")]
        public VirtualStandbyStatus VirtualStandbyStatus { get; set; }
    }
}
