/*
 * A child background job request that names a core id and the pairs of agent and repository to
 * restore.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Core.Contracts.Backup;
using Replay.Core.Contracts.Backup.Locations;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.Replication;

namespace Replay.Core.Contracts.Tapes
{
    [DataContract(Name = "importArchiveJobRequest", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class ImportArchiveJobRequest : ChildBackgroundJobRequest
    {
        /// <summary>
        /// The collection starts empty, so callers can add pairs at once; deserialization skips
        /// this constructor, so a received request may still hold null there.
        /// </summary>
        public ImportArchiveJobRequest()
        {
            AgentsRepositoriesForRestore = new AgentRepositoryRelationshipCollection();
        }

        [DataMember(Name = "coreId")]
        public Guid CoreId { get; set; }

        [DataMember(Name = "agentsRepositoriesForRestore")]
        public AgentRepositoryRelationshipCollection AgentsRepositoriesForRestore { get; set; }
    }
}
