/*
 * A remote core in the master role. It extends IRemoteCore with the IRemoteReplicatedMasterAgent
 * objects replicated from it, its configuration, pairing state and pending request, and the
 * pairing steps: receiving a request or a demand, responding, ignoring and deleting. Agents arrive
 * by add-agents request or demand. They can be found by id, replaced from a RemoteCoreSummaryInfo,
 * or copied in from another IRemoteMasterCore. Replication sessions are looked up by id.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.Events;
using Replay.Core.Contracts.Events.EventDefinitions.Replication.Configuration;
using Replay.Core.Contracts.Events.EventDefinitions.Replication.Pairing;
using Replay.Core.Contracts.Replication;
using Replay.Core.Contracts.Replication.Pairing;
using Replay.Core.Contracts.Replication.Status;
using Replay.Core.Contracts.Replication.VolumeImage;
using Replay.Core.Contracts.Utilities;
using Replay.Core.Implementation.Agents;
using Replay.Localization.Base.Contracts;
using Replay.Logging;
using Replay.Core.Implementation.Replication;

namespace Replay.Core.Implementation
{
    public interface IRemoteMasterCore : IRemoteCore
    {
        IEnumerable<IRemoteReplicatedMasterAgent> ReplicatedAgents { get; }
        RemoteMasterCoreConfiguration RemoteMasterCoreConfiguration { get; }
        /// <summary>
        /// WasRequested, RequestState and State are separate members, and RequestState and State
        /// share the ReplicationPairingState type.
        /// </summary>
        bool WasRequested { get; }
        ReplicationPairingState RequestState { get; }
        MasterCorePairingStatus MasterCorePairingStatus { get; }
        Guid RequestId { get; }
        string ClientCertificateThumbprint { get; }
        ReplicationPairingState State { get; }
        Version MasterCoreVersion { get; }
        /// <summary>
        /// This plain lookup and FindReplicatedAgentByIdWithVerify both take an agent id and return
        /// the same type.
        /// </summary>
        IRemoteReplicatedMasterAgent FindReplicatedAgentById(Guid agentId);
        RemoteCoreSummaryInfo GetRemoteCoreSummaryInfo();
        RemoteMasterCoreInfo GetRemoteMasterCoreInfo();
        ReplicationCoreSummaryInfo GetReplicationMasterCoreInfo();
        /// <summary>
        /// pairingInfo defaults to null, so a caller can sync without passing a status.
        /// </summary>
        ReplicationPairingStatus SyncPairingStatus(MasterCorePairingStatus pairingInfo = null);
        PendingReplicationPairingRequest GetPendingPairingRequest();
        /// <summary>
        /// isApproved carries the answer to the pending add-agents request given in response.
        /// </summary>
        void RespondToAddAgentsByRequest(PendingReplicationAgents response, bool isApproved);
        void RespondToPairingRequest(PendingReplicationPairingResponse response);
        void ReceivePairingRequest(ReplicationPairingRequest pairingRequest);
        void IgnorePairingRequest();
        void ReceivePairingDemand(ReplicationPairingDemand pairingDemand);
        /// <summary>
        /// Deleting the whole core and deleting one agent through DeleteAgent both take the same
        /// deleteRecoveryPoints flag.
        /// </summary>
        void Delete(bool deleteRecoveryPoints);
        void ReceiveAddAgentsByRequest(AddAgentsRequest addAgentsRequest);
        /// <summary>
        /// Returns the base session type, which IO3EDirectVolumeImageReplicationSession extends.
        /// </summary>
        IVolumeImageReplicationSessionBase FindVolumeImageReplicationSession(Guid sessionId);
        bool IsReplicationAvailable();
        void ReceiveAddAgentsByDemand(AddAgentsDemand addAgentsDemand);
        void DeleteAgent(Guid agentId, bool deleteRecoveryPoints);
        IRemoteReplicatedMasterAgent FindReplicatedAgentByIdWithVerify(Guid agentId);
        void ReplaceRemoteReplicatedMasterAgents(RemoteCoreSummaryInfo info);
        /// <summary>
        /// The source is another IRemoteMasterCore whose replicated agents are added to this one.
        /// </summary>
        void AddReplicatedAgentsFromRemoteMasterCore(IRemoteMasterCore sourceRemoteMasterCore);

    }
}
