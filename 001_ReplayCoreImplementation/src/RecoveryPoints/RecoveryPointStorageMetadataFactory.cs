/*
 * Creates a RecoveryPointStorageMetadata from volume images and agent metadata; all merging runs
 * in its constructor, once on each call.
 */
using System.Collections.Generic;
using Replay.Common.Contracts.Metadata;
using Replay.Core.Contracts.RecoveryPoints;

namespace Replay.Core.Implementation.RecoveryPoints
{
	public class RecoveryPointStorageMetadataFactory : IRecoveryPointStorageMetadataFactory
	{
		public IRecoveryPointStorageMetadata GetStorageMetadata(IEnumerable<IVolumeImage> volumeImages, AgentMetadata agentMetadata)
		{
			return new RecoveryPointStorageMetadata(volumeImages, agentMetadata);
		}
	}
}
