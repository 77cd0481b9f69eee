/*
 * Bundles a Core's state into one data contract. It holds the Core's metadata and settings, the
 * state of the background job scheduler, the ids of its agents, data for each repository, and a
 * portal client version.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Common.Contracts.Metadata;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.Settings;

namespace Replay.Core.Contracts.CloudCommunication
{
    [Serializable]
    [DataContract(Name = "bulkCoreData", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class BulkCoreData
    {
        [DataMember(Name = "coreMetadata")]
        public CoreMetadata CoreMetadata { get; set; }

        [DataMember(Name = "coreSettings")]
        public CoreSettings CoreSettings { get; set; }

        [DataMember(Name = "schedulerState")]
        public BackgroundJosProcessingState SchedulerState { get; set; }

        /// <summary>
        /// Holds ids only; BulkAgentData is the type that holds an agent's details and names its
        /// Core through CoreId.
        /// </summary>
        [DataMember(Name = "agentsIds")]
        public IEnumerable<Guid> AgentsIds { get; set; }

        /// <summary>
        /// Each entry is a BulkRepositoryData with the repository's info, its protected bytes and
        /// its count of recovery points.
        /// </summary>
        [DataMember(Name = "bulkRepositoriesData")]
        public IEnumerable<BulkRepositoryData> BulkRepositoriesData { get; set; }

        [DataMember(Name = "portalClientVersion")]
        public Version PortalClientVersion { get; set; }
    }
}
