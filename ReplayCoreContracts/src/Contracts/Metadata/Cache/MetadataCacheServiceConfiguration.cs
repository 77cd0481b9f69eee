/*
 * Settings of the metadata cache as a data contract, with defaults set in the constructor: agent
 * and core metadata refreshed every hour, connection errors every five minutes, and at least ten
 * seconds between two agents' scheduled updates.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.Serialization;
using System.Threading.Tasks;
using Replay.Common.Contracts.Metadata;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.Agents.Configuration;
using Replay.Core.Contracts.Transfer;
using Replay.Core.Contracts.Replication.Status;
using Replay.Core.Contracts.Replication;
using Replay.Core.Contracts.Repositories;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Contracts.Rollup;
using Replay.Core.Contracts.Settings;
using Replay.Common.Contracts.Metadata.Storage;
using Replay.Common.Contracts.Metadata.Network;
using Replay.Common.Contracts.Metadata.Cluster;
using Replay.Common.Contracts.Metadata.System;
using Replay.Common.Contracts.Metadata.VolumeGroups;
using Replay.Common.Contracts.CollectionDataContracts;
using Replay.Common.Contracts.Repositories;
using WCFClientBase;
using Replay.Common.Contracts.Virtualization.HyperV;

namespace Replay.Core.Contracts.Metadata.Cache
{
    [DataContract(Name = "metadataCacheServiceConfiguration", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class MetadataCacheServiceConfiguration
    {
        /// <summary>
        /// The data contract serializer does not run constructors, so these defaults apply only to
        /// instances created in code; a member missing from deserialized data stays TimeSpan.Zero.
        /// </summary>
        public MetadataCacheServiceConfiguration()
        {
            AgentMetadataUpdatePeriod = TimeSpan.FromHours(1);
            ConnectionErrorUpdatePeriod = TimeSpan.FromMinutes(5);
            CoreMetadataUpdatePeriod = TimeSpan.FromHours(1);
            // At ten seconds apart, at most 360 agents' scheduled updates fit into one default
            // hour-long period (3600 / 10).
            MinIntervalBetweenAgentMetadataUpdates = TimeSpan.FromSeconds(10);
        }

        /// <summary>
        /// Gets or sets the least time between the scheduled metadata updates of two agents; zero updates every agent on the plain period.
        /// </summary>
        [DataMember(Name = "minIntervalBetweenAgentMetadataUpdates")]
        public TimeSpan MinIntervalBetweenAgentMetadataUpdates { get; set; }
        [DataMember(Name = "agentMetadataUpdatePeriod")]
        public TimeSpan AgentMetadataUpdatePeriod { get; set; }

        [DataMember(Name = "connectionErrorUpdatePeriod")]
        public TimeSpan ConnectionErrorUpdatePeriod { get; set; }

        [DataMember(Name = "coreMetadataUpdatePeriod")]
        public TimeSpan CoreMetadataUpdatePeriod { get; set; }
    }
}
