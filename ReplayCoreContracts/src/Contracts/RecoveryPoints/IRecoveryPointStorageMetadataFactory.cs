namespace Replay.Core.Contracts.RecoveryPoints
{
    using System;
    using System.Collections.Generic;
    using Replay.Common.Contracts.Metadata;

    /// <summary>
    /// Creates the storage metadata of the volume images of a recovery point.
    /// </summary>
    public interface IRecoveryPointStorageMetadataFactory
    {
        IRecoveryPointStorageMetadata GetStorageMetadata(IEnumerable<IVolumeImage> volumeImages, AgentMetadata agentMetadata);
    }
}
