/*
 * Child background job request that rolls up recovery points on a slave Core, listing the
 * granularity cells to roll up.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Common.Contracts.CollectionDataContracts;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.Replication;
using Replay.Core.Contracts.RecoveryPoints;

namespace Replay.Core.Contracts.Replication.Jobs
{
    [Serializable]
    [DataContract(Name = "replicationRollupJobRequest", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class ReplicationRollupJobRequest : ChildBackgroundJobRequest
    {
        [DataMember(Name = "slaveCoreId")]
        public Guid SlaveCoreId { get; set; }

        [DataMember(Name = "granularityCellsToRollup")]
        public List<RollupGranularityCell> GranularityCellsToRollup { get; set; }
        
        public ReplicationRollupJobRequest()
        {
            // Begins empty so cells can be added directly. DataContractSerializer does not run
            // this constructor, so a received request holds what the payload carries.
            GranularityCellsToRollup = new List<RollupGranularityCell>();
        }
    }
}
