/*
 * Describes a child background job that deletes volume images on a slave Core, naming the slave by
 * id and the images as strings.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Common.Contracts.CollectionDataContracts;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.Replication;

namespace Replay.Core.Contracts.Replication.Jobs
{
    [Serializable]
    [DataContract(Name = "replicationDeleteVolumeImagesJobRequest", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class ReplicationDeleteVolumeImagesJobRequest : ChildBackgroundJobRequest
    {
        [DataMember(Name = "slaveCoreId")]
        public Guid SlaveCoreId { get; set; }

        [DataMember(Name = "volumeImagesToDelete")]
        public StringCollection VolumeImagesToDelete { get; set; }
        
        public ReplicationDeleteVolumeImagesJobRequest()
        {
            // Starts empty so ids can be added at once. DataContractSerializer does not run this
            // constructor, so a received request holds whatever the payload carries.
            VolumeImagesToDelete = new StringCollection();
        }
    }
}
