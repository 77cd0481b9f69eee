/*
 * Event data for the metadata cache events: the agent an event concerns, plus either that agent's
 * new metadata or the error from connecting to it.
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
    public class MetadataCacheServiceEventArgs : EventArgs
    {
        /// <summary>
        /// Leaves all three properties null.
        /// </summary>
        public MetadataCacheServiceEventArgs() { }

        /// <summary>
        /// Success form: sets Agent and AgentMetadata, leaving ConnectionError null.
        /// </summary>
        public MetadataCacheServiceEventArgs(IAgent agent, AgentMetadata agentMetadata) { Agent = agent; AgentMetadata = agentMetadata; }

        /// <summary>
        /// Failure form: sets Agent and ConnectionError, leaving AgentMetadata null; with these
        /// constructors a handler can test ConnectionError for null to tell the two apart, though
        /// the public setters allow any mix.
        /// </summary>
        public MetadataCacheServiceEventArgs(IAgent agent, Exception connectionError) { Agent = agent; ConnectionError = connectionError; }

        public Exception ConnectionError { get; set; }

        public IAgent Agent { get; set; }

        public AgentMetadata AgentMetadata { get; set; }
    }
}
