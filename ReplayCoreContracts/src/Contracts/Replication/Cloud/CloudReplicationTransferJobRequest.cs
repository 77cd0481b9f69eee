/*
 * A child job request for one cloud replication transfer. It lists the recovery points to send,
 * the volume images left incomplete, the last recovery point already in the cloud and the chain
 * changes to apply.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Common.Contracts.Cloud.Transfer;
using Replay.Core.Contracts.RecoveryPoints;

namespace Replay.Core.Contracts.Replication.Cloud
{
    [Serializable]
    [DataContract(Name = "cloudReplicationTransferJobRequest", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class CloudReplicationTransferJobRequest : ChildBackgroundJobRequest
    {
        [DataMember(Name = "recoveryPointIds")]
        public RecoveryPointIdsCollection RecoveryPointIds { get; set; }

        [DataMember(Name = "incompleteVolumeImageIds")]
        public VolumeImageIdsCollection IncompleteVolumeImageIds { get; set; }

        /// <summary>
        /// A string id, whereas the job ids elsewhere are Guids.
        /// </summary>
        [DataMember(Name = "lastCloudRecoveryPointId")]
        public string LastCloudRecoveryPointId { get; set; }

        /// <summary>
        /// Changes to image chains that the transfer sends along.
        /// </summary>
        [DataMember(Name = "volumeImageChainUpdates")]
        public CloudVolumeImageChainInfoCollection VolumeImageChainUpdates { get; set; }
    }
}
