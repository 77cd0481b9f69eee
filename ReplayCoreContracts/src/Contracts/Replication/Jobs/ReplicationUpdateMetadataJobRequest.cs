/*
 * Child background job request that updates the metadata of replicated volume images on a slave
 * Core, carrying the metadata entries to apply.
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
    [DataContract(Name = "replicationUpdateMetadataJobRequest", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class ReplicationUpdateMetadataJobRequest : ChildBackgroundJobRequest
    {
        [DataMember(Name = "slaveCoreId")]
        public Guid SlaveCoreId { get; set; }

        [DataMember(Name = "volumeImagesToUpdateMetadata")]
        public ReplicatedVolumeImageMetadataInfoCollection VolumeImagesToUpdateMetadata { get; set; }
        
        public ReplicationUpdateMetadataJobRequest()
        {
            // Begins empty so entries can be added at once. Deserialization skips this constructor
            // and keeps what the payload holds.
            VolumeImagesToUpdateMetadata = new ReplicatedVolumeImageMetadataInfoCollection();
        }
    }
}
