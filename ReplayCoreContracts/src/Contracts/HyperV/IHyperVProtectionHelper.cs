/*
 * Carries out volume protection for Hyper-V virtual machines. It builds a machine's descriptor and
 * client from its summary and the parent cluster descriptor, and it protects, pauses, resumes and
 * unprotects volumes. Most calls receive the parent IHyperVServerAgent, the protection
 * configuration, the resource type and the agent descriptor. Unprotecting takes two steps:
 * CreateVolumesUnprotectRequest builds a VolumesUnprotectRequest, which
 * TryUnprotectVirtualMachineVolumes then takes together with the host agent.
 */
using System;
using System.Collections.Generic;
using Replay.Agent.Contracts.HyperV.Protection;
using Replay.Common.Contracts.Metadata;
using Replay.Common.Contracts.Metadata.Storage;
using Replay.Common.Contracts.Virtualization.HyperV;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.HyperV.Agents;

namespace Replay.Core.Contracts.HyperV
{
    /// <summary>
    /// Protects, pauses, resumes and unprotects the volumes (virtual disk files) of Hyper-V virtual machines
    /// through the agents of their hosts and of the SMB servers that hold their files.
    /// </summary>
    public interface IHyperVProtectionHelper
    {
        /// <summary>
        /// Takes the parent cluster descriptor alongside the summary, as
        /// GetHyperVVirtualMachineAgentClient does.
        /// </summary>
        AgentDescriptor CreateHyperVVirtualMachineDescriptor(HyperVVirtualMachineSummary virtualMachineSummary, AgentDescriptor parentClusterDescriptor);

        IHyperVVirtualMachineAgentClient GetHyperVVirtualMachineAgentClient(HyperVVirtualMachineSummary virtualMachineSummary, AgentDescriptor parentClusterDescriptor);

        /// <summary>
        /// The single-volume and collection overloads of pause and resume share their remaining
        /// parameters, and each returns a PauseResumeProtectionResult.
        /// </summary>
        PauseResumeProtectionResult PauseProtection(VolumeName volumeName, AgentProtectionConfiguration protectionConfiguration, VirtualMachineResourceType resourceType, IHyperVServerAgent parentServerAgent, AgentDescriptor agentDescriptor);

        PauseResumeProtectionResult ResumeProtection(VolumeName volumeName, AgentProtectionConfiguration protectionConfiguration, VirtualMachineResourceType resourceType, IHyperVServerAgent parentServerAgent, AgentDescriptor agentDescriptor);

        PauseResumeProtectionResult PauseProtection(VolumeNameCollection volumeNames, AgentProtectionConfiguration protectionConfiguration, VirtualMachineResourceType resourceType, IHyperVServerAgent parentServerAgent, AgentDescriptor agentDescriptor);

        PauseResumeProtectionResult ResumeProtection(VolumeNameCollection volumeNames, AgentProtectionConfiguration protectionConfiguration, VirtualMachineResourceType resourceType, IHyperVServerAgent parentServerAgent, AgentDescriptor agentDescriptor);

        /// <summary>
        /// The trailing PauseResumeProtectionResult is optional and defaults to null, so a result
        /// from a pause or resume can be passed in or left out.
        /// </summary>
        void ProtectVolumes(VolumeNameCollection volumesToProtect, IHyperVServerAgent parentServerAgent, AgentProtectionConfiguration protectionConfiguration, Guid virtualMachineId, VirtualMachineResourceType resourceType, AgentDescriptor agentDescriptor, PauseResumeProtectionResult pauseResumeProtectionResult = null);

        /// <summary>
        /// Takes the metadata and the agent volumes together with the snapshot set ids.
        /// </summary>
        void UpdateProtectedFiles(IEnumerable<Guid> snapshotSetIds, AgentVolumeCollection agentVolumes, IHyperVServerAgent parentServerAgent, VirtualMachineResourceType resourceType, AgentMetadata metadata, AgentDescriptor agentDescriptor);

        /// <summary>
        /// Builds the request from agent volumes and the machine id, without contacting a host.
        /// </summary>
        VolumesUnprotectRequest CreateVolumesUnprotectRequest(IEnumerable<AgentVolume> agentVolumes, Guid virtualMachineId);

        /// <summary>
        /// Returns nothing, so the caller learns no outcome from this call.
        /// </summary>
        void TryUnprotectVirtualMachineVolumes(IHyperVServerAgent hyperVServerAgent, VolumesUnprotectRequest unprotectRequest);
    }
}
