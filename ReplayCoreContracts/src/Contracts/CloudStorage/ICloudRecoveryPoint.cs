using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Core.Contracts.RecoveryPoints;

namespace Replay.Core.Contracts.CloudStorage
{
    public interface ICloudRecoveryPoint : IRecoveryPoint
    {
        /// <summary>
        /// The cloud entry that holds the agent metadata of the recovery point.
        /// </summary>
        Guid AgentMetadataId { get; }

        /// <summary>
        /// Bytes still to send before every volume image of the recovery point is in the cloud.
        /// </summary>
        ulong CompletionSize { get; }

        VolumeImageIdsCollection IncompleteVolumeImages { get; }

        /// <summary>
        /// Whether every volume image of the recovery point is in the cloud.
        /// </summary>
        bool IsReplicated { get; }

        void SetEncryptionKeyPassphrase(string encryptionKeyPassphrase);
    }
}
