using System;
using System.Threading;
using Replay.Common.Contracts.Metadata;
using Replay.Common.Contracts.Virtualization.HyperV.Protection;
using Replay.Core.Contracts.Agents;

namespace Replay.Core.Implementation.HyperV.MetadataCaching
{
	/// <summary>
	/// Declares interface of service for HyperV metadata caching.
	/// </summary>
	public interface IHyperVMetadataCachingService
	{
		/// <summary>
		/// Gets the HyperV virtual machine state metadata - 
		/// from the cache or using the specified remote function call, if there's no corresponding cached metadata or the metadata is expired.
		/// </summary>
		/// <param name="id">Client requestor identifier.</param>
		/// <param name="remoteCall">Some function to return requested data via the remote agent call.</param>
		/// <param name="cancellationToken">Cancels the pause execution.</param>
		/// <returns>The HyperV virtual machine state metadata (resulted from the specified remote function call (or taken from the cache).)</returns>
		HyperVVirtualMachineStateMetadata GetStateMetadata(
			Guid id, 
			Func<HyperVVirtualMachineStateMetadata> remoteCall, 
			CancellationToken cancellationToken);

		/// <summary>
		/// Gets the agent metadata from the HyperV metadata caching.
		/// </summary>
		/// <param name="agentDescriptor">The agent descriptor to retrieve metadata for.</param>
		/// <returns>The agent metadata from the metadata caching or null if there's no valid cache for the agent.</returns>
		AgentMetadata GetAgentMetadata(AgentDescriptor agentDescriptor);

		/// <summary>
		/// Sets the agent metadata to the HyperV metadata caching.
		/// </summary>
		/// <param name="agentDescriptor">The agent descriptor to set metadata for.</param>
		/// <param name="metadata">The agent metadata.</param>
		void SetAgentMetadata(AgentDescriptor agentDescriptor, AgentMetadata metadata);

		/// <summary>
		/// Gets the brief agent metadata from the HyperV metadata caching.
		/// </summary>
		/// <param name="agentDescriptor">The agent descriptor to retrieve metadata for.</param>
		/// <returns>The brief agent metadata from the metadata caching or null if there's no valid cache for the agent.</returns>
		AgentSummaryMetadata GetAgentSummaryMetadata(AgentDescriptor agentDescriptor);

		/// <summary>
		/// Sets the agent summary metadata to the HyperV metadata caching.
		/// </summary>
		/// <param name="agentDescriptor">The agent descriptor to set metadata for.</param>
		/// <param name="metadata">The summary agent metadata.</param>
		void SetAgentSummaryMetadata(AgentDescriptor agentDescriptor, AgentSummaryMetadata metadata);

		/// <summary>
		/// Clears metadata for the object with the specified identifier
		/// </summary>
		/// <param name="id">Some object identifier.</param>
		void ClearMetadata(Guid id);

		/// <summary>
		/// Determines whether there's the state metadata for the client with the specified identifier in the cache - valid or expired.
		/// </summary>
		/// <param name="id">Some client identifier.</param>
		/// <returns>True, if there's the state metadata for the client with the specified identifier in the cache - valid or expired.</returns>
		bool HasStateMetadataInCache(Guid id);
	}
}
