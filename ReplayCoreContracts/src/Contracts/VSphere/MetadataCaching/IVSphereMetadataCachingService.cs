using Replay.Common.Contracts.Metadata;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.VSphere.DiskVolumes;

namespace Replay.Core.Contracts.VSphere.MetadataCaching
{
    /// <summary>
    /// Caches what is slow to read from ESXi virtual machines: the volumes found on their disks (kept in a database)
    /// and their agent metadata (kept in memory for one metadata update period).
    /// </summary>
    public interface IVSphereMetadataCachingService
    {
        EsxVolumeMetadataCollection GetVolumesMetadata(AgentDescriptor agentDescriptor, string virtualDiskId);

        EsxVolumeMetadataCollection GetAllVolumesMetadata(AgentDescriptor agentDescriptor);

        /// <summary>
        /// Replaces the cached volumes of one virtual disk; null only removes them.
        /// </summary>
        void SetVolumesMetadata(AgentDescriptor agentDescriptor, string virtualDiskId, EsxVolumeMetadataCollection volumesMetadata);

        bool Contains(AgentDescriptor agentDescriptor, string virtualDiskId);

        void ClearVolumesMetadata(AgentDescriptor agentDescriptor);

        AgentMetadata GetAgentMetadata(AgentDescriptor agentDescriptor);

        void SetAgentMetadata(AgentDescriptor agentDescriptor, AgentMetadata metadata);
    }
}
