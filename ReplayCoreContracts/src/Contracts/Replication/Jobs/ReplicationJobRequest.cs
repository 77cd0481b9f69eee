/*
 * Data contract for a replication job aimed at one remote slave Core. It holds limits on parallel
 * streams and transfer speed, a flag that forces orphan fixing, and the volume images forced into
 * the run.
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
    [DataContract(Name = "replicationJobRequest", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class ReplicationJobRequest : BackgroundJobRequest
    {
        [DataMember(Name = "remoteSlaveCoreId")]
        public Guid RemoteSlaveCoreId { get; set; }

        [DataMember(Name = "maxParallelStreams")]
        public int MaxParallelStreams { get; set; }

        [DataMember(Name = "maxTransferSpeed")]
        public ulong MaxTransferSpeed { get; set; }

        [DataMember(Name = "forceFixOrphans")]
        public bool ForceFixOrphans { get; set; }

        /// <summary>
        /// No constructor sets this list, so a new instance holds null here until it is assigned,
        /// unlike the child job requests.
        /// </summary>
        [DataMember(Name = "forcedVolumeImageIds")]
        public StringCollection ForcedVolumeImageIds { get; set; }

        [DataMember(Name = "replicationMode")]
        public ReplicationMode ReplicationMode { get; set; }
    }
}
