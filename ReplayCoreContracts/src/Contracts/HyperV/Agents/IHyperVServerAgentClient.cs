/*
 * Adds host-side calls on top of the general agent and file-protection clients: paired agent
 * settings, orphaned registry key cleanup, virtual machine protection settings, shared virtual
 * disk listing and volume protection. CleanOrphanedRegistryKeys returns nothing, so its outcome is
 * read back through GetRegistryCleanStatus.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Replay.Agent.Contracts.HyperV.Metadata;
using Replay.Agent.Contracts.HyperV.Protection;
using Replay.Agent.Contracts.HyperV.RegistryCleaner;
using Replay.Common.Contracts.Virtualization.HyperV;
using Replay.Common.Contracts.Virtualization.HyperV.Protection;
using Replay.Core.Contracts.Agents;

namespace Replay.Core.Contracts.HyperV.Agents
{
    /// <summary>
    /// Client of the agent on a Hyper-V host (or of a Hyper-V cluster, through one of its nodes).
    /// </summary>
    public interface IHyperVServerAgentClient : IAgentClient, IFileProtectionClient
    {
        /// <summary>
        /// Takes ids in the same Guid form that GetPairedAgentIds returns.
        /// </summary>
        void RemovePairedAgentsSettings(IEnumerable<Guid> agentIds);

        IEnumerable<Guid> GetPairedAgentIds();

        void CleanOrphanedRegistryKeys();

        HyperVOrphanedRegistryKeysCleanStatus GetRegistryCleanStatus();

        void SetVirtualMachineProtectionSettings(VirtualMachineProtectionSettingsCollection virtualMachinesProtectionSettings, CancellationToken cancellationToken);

        HyperVSharedVhdxCollection GetSharedVirtualDisks(CancellationToken cancellationToken);

        /// <summary>
        /// Unlike ProtectVirtualMachineVolumes, this also takes a snapshot set id. Both return a
        /// ProtectedVolumesCollection.
        /// </summary>
        ProtectedVolumesCollection UpdateProtectedVolumeFiles(Guid snapshotSetId, VolumesProtectionRequest request);

        ProtectedVolumesCollection ProtectVirtualMachineVolumes(VolumesProtectionRequest request);

        /// <summary>
        /// Names the volume by its GUID name string within one snapshot set.
        /// </summary>
        IEnumerable<string> GetVirtualDiskPaths(Guid snapshotSetId, string volumeGuidName);
    }
}
