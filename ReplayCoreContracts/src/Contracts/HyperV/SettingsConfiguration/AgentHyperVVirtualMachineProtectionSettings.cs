/*
 * Holds the Hyper-V protection settings of one virtual machine as a data contract with fixed
 * member names. It records whether the machine was protected automatically and whether node
 * protection is required, the volumes seen, the machine's id, its last known operating system and
 * architecture, and its snapshot configuration.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.Serialization;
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

namespace Replay.Core.Contracts.HyperV.SettingsConfiguration
{
    [DataContract(Name = "agentHyperVVirtualMachineProtectionSettings", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class AgentHyperVVirtualMachineProtectionSettings
    {
        [DataMember(Name = "isAutoProtected")]
        public bool IsAutoProtected { get; set; }

        [DataMember(Name = "isRequiredNodeProtection")]
        public bool IsRequiredNodeProtection { get; set; }

        /// <summary>
        /// Nothing sets this on construction, so it is null until assigned; check for null before
        /// enumerating it.
        /// </summary>
        [DataMember(Name = "knownVolumeNames")]
        public VolumeNameCollection KnownVolumeNames { get; set; }

        /// <summary>
        /// Guid.Empty on a new object until set.
        /// </summary>
        [DataMember(Name = "virtualMachineId")]
        public Guid VirtualMachineId { get; set; }

        /// <summary>
        /// The operating system the machine was last seen running (kept for when its state can't be read).
        /// </summary>
        [DataMember(Name = "osVersion")]
        public Replay.Common.Contracts.Metadata.System.OperatingSystemFamily OSVersion { get; set; }

        /// <summary>
        /// The last known architecture, kept next to OSVersion. Both use the enums of the common
        /// System metadata namespace.
        /// </summary>
        [DataMember(Name = "osArchitecture")]
        public Replay.Common.Contracts.Metadata.System.ProcessorArchitecture OSArchitecture { get; set; }

        /// <summary>
        /// Null on a new object. It holds the snapshot settings for this one machine.
        /// </summary>
        [DataMember(Name = "hyperVSnapshotConfiguration")]
        public HyperVSnapshotConfiguration HyperVSnapshotConfiguration { get; set; }
    }
}
