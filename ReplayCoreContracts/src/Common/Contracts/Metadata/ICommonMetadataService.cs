using System;
using System.Collections.Generic;
using Replay.Common.Contracts.Metadata.Storage;
using Replay.Common.Contracts.Metadata.VolumeGroups;

namespace Replay.Common.Contracts.Metadata
{
    /// <summary>
    /// Metadata of this machine, and the application components and volume groups read from a machine's
    /// metadata. Kept in the Core contracts assembly (with its namespace), since the components it
    /// returns are Core contracts.
    /// </summary>
    public interface ICommonMetadataService
    {
        void GetCommonMetadata(CommonMetadata metadata, bool retrieveAgentDescriptorSummary = false);

        IEnumerable<VolumeComponents> GetVolumeComponentsFromAgentMetadata(AgentMetadata agentMetadata);

        IEnumerable<VolumeComponents> GetVolumeComponentsFromVolumes(AgentMetadata agentMetadata, IEnumerable<Volume> volumes);

        VolumeGroupsCollection GetVolumeGroupsFromVolumes(AgentMetadata agentMetadata, IEnumerable<Volume> volumes, IEnumerable<VolumeComponents> volumeComponents, bool isVolumeGroupingEnabled);

        VolumeGroupsCollection GetAllVolumeGroups(AgentMetadata agentMetadata, IEnumerable<VolumeComponents> volumeComponents);

        VolumeComponents GetOracleServerComponentsForVolume(AgentMetadata agentMetadata, VolumeName volumeName, VolumeComponents volumeComponents);
    }
}
