/*
 * Declares the contract of a client through which one Core reaches another Core's API, as returned
 * by ICoreClientFactory.Create for a given address. It holds the address, timeouts and client
 * certificates of its connection, and exposes the replication communication and management APIs,
 * with authentication inherited from IClientAuthentication.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.Serialization;
using System.Security.Cryptography.X509Certificates;
using WCFClientBase;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.Agents.Configuration;
using Replay.Core.Contracts.Transfer;
using Replay.Core.Contracts.Replication.Status;
using Replay.Core.Contracts.Replication;
using Replay.Core.Contracts.Repositories;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Contracts.Rollup;
using Replay.Core.Contracts.Settings;
using Replay.Common.Contracts.Metadata;
using Replay.Common.Contracts.Metadata.Storage;
using Replay.Common.Contracts.Metadata.Network;
using Replay.Common.Contracts.Metadata.Cluster;
using Replay.Common.Contracts.Metadata.System;
using Replay.Common.Contracts.Metadata.VolumeGroups;
using Replay.Common.Contracts.CollectionDataContracts;
using Replay.Common.Contracts.Repositories;
using Replay.Common.Contracts.Virtualization.HyperV;

namespace Replay.Core.Client
{
    public interface ICoreClient : IClientAuthentication
    {
        Uri Uri { get; }
        /// <summary>
        /// A new ClientTimeoutSettings holds two minutes to connect and ten minutes for each read
        /// or write; assigning this property replaces both values at once.
        /// </summary>
        ClientTimeoutSettings TimeoutSettings { get; set; }
        /// <summary>
        /// Get-only, so certificates are added to the returned collection rather than by assigning
        /// a new one.
        /// </summary>
        X509CertificateCollection ClientCertificates { get; }

        /// <summary>
        /// The replication API of the Core (pairing, replicated machines, replication jobs and sessions).
        /// </summary>
        IReplicationCommunication ReplicationCommunication { get; }

        /// <summary>
        /// The replication settings the Core offers to a Core that pairs with it.
        /// </summary>
        IReplicationManagement ReplicationManagement { get; }
    }
}
