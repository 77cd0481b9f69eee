/*
 * Names a job id and the volume images to delete; VolumeImagesToDelete is not created by the class
 * and stays null until set.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Replication
{
    [Serializable]
    [DataContract(Name = "startRemoteVolumeImagesDeletionRequest", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class StartRemoteVolumeImagesDeletionRequest
    {
        [DataMember(Name = "jobId")]
        public Guid JobId { get; set; }

        [DataMember(Name = "volumeImagesToDelete")]
        public VolumeImagesToDeleteCollection VolumeImagesToDelete { get; set; }
    }
}
