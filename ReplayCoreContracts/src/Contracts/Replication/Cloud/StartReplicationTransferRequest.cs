using System;
using System.Runtime.Serialization;

using Replay.Common.Contracts.Cloud.Transfer;
using Replay.Common.Contracts.Metadata;
using Replay.Core.Contracts.Encryption;
using Replay.Core.Contracts.RecoveryPoints;

namespace Replay.Core.Contracts.Replication.Cloud
{
    /// <summary>
    /// Starts the transfer of one recovery point to the vendor cloud: the Core, agent and repository it comes from,
    /// the agent metadata, its volume images, the chain changes to apply and, for an encrypted point, its exported key.
    /// </summary>
    // The cloud transfer service reads this request in the XML namespace of its own transfer contracts.
    [DataContract(Namespace = "http://schemas.datacontract.org/2004/07/Cloud.DRaaS.Common.Contracts.Transfer")]
    public class StartReplicationTransferRequest
    {
        public StartReplicationTransferRequest()
        {
        }

        public StartReplicationTransferRequest(Guid coreId, Guid agentId, Guid repositoryId, AgentMetadata metadata,
            global::Cloud.DRaaS.Common.Contracts.RecoveryPoints.VolumeImageInfoCollection volumeImages, string agentDisplayName, string recoveryPointId,
            DateTime utcCreateTimestamp, CloudVolumeImageChainInfoCollection volumeImageChainUpdates, ExportedKey encryptionKey)
        {
            CoreId = coreId;
            AgentId = agentId;
            RepositoryId = repositoryId;
            Metadata = metadata;
            VolumeImages = volumeImages;
            AgentDisplayName = agentDisplayName;
            RecoveryPointId = recoveryPointId;
            UtcCreateTimestamp = utcCreateTimestamp;
            VolumeImageChainUpdates = volumeImageChainUpdates;
            EncryptionKey = encryptionKey;
        }

        [DataMember]
        public Guid CoreId { get; set; }

        [DataMember]
        public Guid AgentId { get; set; }

        [DataMember]
        public Guid RepositoryId { get; set; }

        [DataMember]
        public AgentMetadata Metadata { get; set; }

        [DataMember]
        public global::Cloud.DRaaS.Common.Contracts.RecoveryPoints.VolumeImageInfoCollection VolumeImages { get; set; }

        [DataMember]
        public string AgentDisplayName { get; set; }

        [DataMember]
        public string RecoveryPointId { get; set; }

        [DataMember]
        public DateTime UtcCreateTimestamp { get; set; }

        [DataMember]
        public CloudVolumeImageChainInfoCollection VolumeImageChainUpdates { get; set; }

        [DataMember]
        public ExportedKey EncryptionKey { get; set; }

        public bool IsEncrypted
        {
            get { return EncryptionKey != null; }
        }
    }
}
