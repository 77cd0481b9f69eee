/*
 * Child background job request that moves volume images to a slave Core. The move is bounded by a
 * transfer-speed cap, a count of parallel pipelines and a session timeout, and runs in a given
 * replication mode.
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
    [DataContract(Name = "replicationTransferJobRequest", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class ReplicationTransferJobRequest : ChildBackgroundJobRequest
    {
        [DataMember(Name = "slaveCoreId")]
        public Guid SlaveCoreId { get; set; }

        [DataMember(Name = "maxTransferSpeed")]
        public ulong MaxTransferSpeed { get; set; }

        [DataMember(Name = "numberParallelPipelines")]
        public int NumberParallelPipelines { get; set; }

        /// <summary>
        /// TimeSpan is a value type, so an unset timeout reads as zero.
        /// </summary>
        [DataMember(Name = "sessionTimeout")]
        public TimeSpan SessionTimeout { get; set; }

        [DataMember(Name = "replicationMode")]
        public ReplicationMode ReplicationMode { get; set; }

        [DataMember(Name = "volumeImagesToTransfer")]
        public StringCollection VolumeImagesToTransfer { get; set; }
        
        public ReplicationTransferJobRequest()
        {
            // Starts empty so image ids can be appended right away. DataContractSerializer does
            // not call this constructor when it reads a request.
            VolumeImagesToTransfer = new StringCollection();
        }
    }
}
