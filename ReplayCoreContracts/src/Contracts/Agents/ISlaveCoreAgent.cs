/*
 * Declares the state a Core keeps for a machine it receives by replication, together with the
 * setters that change it. One read-only id names the source Core. Each other member replaces one
 * part, from the source Core's details and repository to the agent's info, data and name.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.Serialization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Net;
using System.IO;
using Replay.Core.Contracts.Agents.Configuration;
using Replay.Core.Contracts.Transfer;
using Replay.Common.Contracts.Metadata;
using Replay.Core.Contracts.Repositories;
using Replay.Common.Contracts.CollectionDataContracts;
using Replay.Common.Contracts.Metadata.Storage;
using Replay.Common.Contracts.Metadata.VolumeGroups;
using Replay.Common.Contracts.Pairing;
using Replay.Common.Contracts.Transfer;
using Replay.Common.Contracts.ServiceHost;
using Replay.Agent.Contracts.Transfer;
using Replay.Core.Contracts.Replication.Status;
using Replay.Core.Contracts.Replication;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Contracts.Rollup;
using Replay.Core.Contracts.Settings;
using Replay.Common.Contracts.Metadata.Network;
using Replay.Common.Contracts.Metadata.Cluster;
using Replay.Common.Contracts.Metadata.System;
using Replay.Common.Contracts.Repositories;
using WCFClientBase;
using Replay.Common.Contracts.Virtualization.HyperV;

namespace Replay.Core.Contracts.Agents
{
    /// <summary>
    /// What a slave Core keeps of a machine replicated from its master Core.
    /// </summary>
    public interface ISlaveCoreAgent
    {
        /// <summary>
        /// The only member here without a setter; ChangeAgentReplicatedCoreInfo takes the source
        /// Core's summary, but this interface exposes no way to change the id itself.
        /// </summary>
        Guid ReplicatedFromCoreId { get; }
        void ChangeAgentReplicatedCoreInfo(RemoteCoreSummaryInfo info);
        void SetReplicatedAgentRepository(Guid repositoryId);
        void SetAgentDataStoreStatus(bool enableSafeDataStoring);
        /// <summary>
        /// RemoteReplicatedAgentInfo also carries a RemoteReplicatedAgentData, which
        /// WriteReplicatedAgentData accepts on its own.
        /// </summary>
        void UpdateAgentInfo(RemoteReplicatedAgentInfo agentInfo);
        void WriteReplicatedAgentData(RemoteReplicatedAgentData agentData);
        void ChangeAgentName(string newName);
    }
}
