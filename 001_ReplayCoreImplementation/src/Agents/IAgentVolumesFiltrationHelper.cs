/*
 * Filters an agent's volumes against core repository paths, either dropping or keeping the volumes
 * that contain repositories. It also picks the volumes an agent can protect from its metadata. The
 * generic overloads return the caller's own volume subtype.
 */
namespace Replay.Core.Implementation.Agents
{
    using System.Collections.Generic;
    using Replay.Common.Contracts.Metadata;
    using Replay.Common.Contracts.Metadata.Storage;
    using Replay.Core.Contracts.Agents;

    public interface IAgentVolumesFiltrationHelper
    {
        IEnumerable<TVolume> WithoutVolumesContainingCoreRepositories<TVolume>(AgentDescriptor agentDescriptor, ICollection<TVolume> volumes, ICollection<string> repositoryPaths)
                                 where TVolume : Volume;

        /// <summary>
        /// This overload takes no repository paths, so the implementation decides which paths are
        /// checked.
        /// </summary>
        IEnumerable<TVolume> WithoutVolumesContainingCoreRepositories<TVolume>(AgentDescriptor agentDescriptor, ICollection<TVolume> volumes)
                                 where TVolume : Volume;

        /// <summary>
        /// Takes enumerables rather than the collections that the removal overloads take.
        /// </summary>
        IEnumerable<TVolume> SelectAgentVolumesContainingCoreRepositories<TVolume>(AgentDescriptor agentDescriptor, IEnumerable<TVolume> volumes, IEnumerable<string> repositoryPaths)
                                 where TVolume : Volume;

        IEnumerable<TVolume> SelectAgentVolumesContainingCoreRepositories<TVolume>(AgentDescriptor agentDescriptor, IEnumerable<TVolume> volumes)
                                 where TVolume : Volume;

        IEnumerable<Volume> SelectAgentVolumesAvailableForProtection(AgentMetadata agentMetadata, AgentDescriptor agentDescriptor);
    }
}
