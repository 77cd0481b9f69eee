/*
 * Stores the Hyper-V protection settings of one host on top of the nightly settings. Each member
 * has a fixed camel-case data member name, so the stored form does not change when a property is
 * renamed. Two of the settings, the pause configuration and the transfer schedule, belong to
 * auto-protected machines.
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
using Replay.Core.Contracts.NightlyJobs;
using Replay.Core.Contracts.Transfer.TransferSchedule;

namespace Replay.Core.Contracts.HyperV.SettingsConfiguration
{
    [DataContract(Name = "agentHyperVServerProtectionSettings", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class AgentHyperVServerProtectionSettings : NightlySettings
    {
        /// <summary>
        /// The pause configuration for machines that were protected automatically.
        /// </summary>
        [DataMember(Name = "autoProtectedPauseConfiguration")]
        public ProtectionPauseConfiguration AutoProtectedPauseConfiguration { get; set; }

        /// <summary>
        /// The initializer gives a new object an empty list. DataContractSerializer does not run
        /// initializers, so if stored data lacks this member the property can be null after
        /// deserialization.
        /// </summary>
        [DataMember(Name = "ignoredVirtualMachines")]
        public List<Guid> IgnoredVirtualMachines { get; set; } = new List<Guid>();

        [DataMember(Name = "isAutoProtectEnabled")]
        public bool IsAutoProtectEnabled { get; set; }

        /// <summary>
        /// Holds DateTime.MinValue on a new object, which means no clean has been recorded yet.
        /// </summary>
        [DataMember(Name = "lastRegistryClean")]
        public DateTime LastRegistryClean { get; set; }

        /// <summary>
        /// Holds TimeSpan.Zero unless it is set.
        /// </summary>
        [DataMember(Name = "registryCleanInterval")]
        public TimeSpan RegistryCleanInterval { get; set; }

        [DataMember(Name = "allowUnsafeClusterTransfers")]
        public bool AllowUnsafeClusterTransfers { get; set; }

        /// <summary>
        /// The transfer schedule for machines that were protected automatically. It is null on a
        /// new object.
        /// </summary>
        [DataMember(Name = "autoProtectedTransferScheduleConfiguration")]
        public TransferScheduleConfiguration AutoProtectedTransferScheduleConfiguration { get; set; }

        /// <summary>
        /// How many virtual machines of the server may transfer at once.
        /// </summary>
        [DataMember(Name = "maxConcurrentHyperVTransfers")]
        public uint MaxConcurrentHyperVTransfers { get; set; }
    }
}
