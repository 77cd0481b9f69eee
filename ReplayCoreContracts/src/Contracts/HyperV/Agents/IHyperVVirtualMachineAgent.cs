/*
 * Represents the protected agent of one Hyper-V virtual machine. It holds the machine's id and
 * resource type and protects, pauses and resumes its volumes by name. It keeps a parent server
 * agent that can be read and replaced, and it maintains protected files across snapshot sets.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.Serialization;
using System.Threading;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.Configuring;
using Replay.Core.Contracts.HyperV.SettingsConfiguration;
using Replay.Common.Contracts.Virtualization.HyperV;
using Replay.Core.Contracts.HyperV;
using Replay.Common.Contracts.CollectionDataContracts;
using Replay.Common.Contracts.Metadata.Storage;
using Replay.Common.Contracts.Metadata;
using Replay.Core.Contracts.Agents.Configuration;
using Replay.Core.Contracts.Transfer;
using Replay.Core.Contracts.Replication.Status;
using Replay.Core.Contracts.Replication;
using Replay.Core.Contracts.Repositories;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Contracts.Rollup;
using Replay.Core.Contracts.Settings;
using Replay.Common.Contracts.Metadata.Network;
using Replay.Common.Contracts.Metadata.Cluster;
using Replay.Common.Contracts.Metadata.System;
using Replay.Common.Contracts.Metadata.VolumeGroups;
using Replay.Common.Contracts.Repositories;
using WCFClientBase;

namespace Replay.Core.Contracts.HyperV.Agents
{
    public interface IHyperVVirtualMachineAgent : IProtectedAgent
    {
        Guid VirtualMachineId { get; set; }
        VirtualMachineResourceType ResourceType { get; set; }
        /// <summary>
        /// Returns nothing, whereas PauseProtection and ResumeProtection report a
        /// PauseResumeProtectionResult.
        /// </summary>
        void ProtectVolumes(VolumeNameCollection volumesToProtect);
        PauseResumeProtectionResult PauseProtection(VolumeNameCollection volumeNames);
        PauseResumeProtectionResult ResumeProtection(VolumeNameCollection volumeNames);
        /// <summary>
        /// Replaces the parent that GetParentHyperVServerAgent returns.
        /// </summary>
        void SetParentHyperVServerAgent(IHyperVServerAgent newParent);
        IHyperVServerAgent GetParentHyperVServerAgent();
        /// <summary>
        /// The parent server is passed in explicitly here rather than read back through
        /// GetParentHyperVServerAgent.
        /// </summary>
        void ConfigureSettings(IHyperVServerAgent parentSever);
        void UpdateProtectedFiles(IEnumerable<Guid> snapshotSetIds);
        /// <summary>
        /// Scoped by both the snapshot set ids and a collection of volume names.
        /// </summary>
        void RemoveObsoleteVolumeFiles(IEnumerable<Guid> snapshotSetIds, ICollection<VolumeName> volumeNames);
        /// <summary>
        /// Has the same signature as the check on IHyperVServerAgent, answered here for this
        /// machine alone.
        /// </summary>
        bool HasVolumesLocatedOnRemoteServer(Guid smbServerAgentId);
    }
}
