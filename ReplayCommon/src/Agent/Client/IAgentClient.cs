/*
 * Declares one client of an agent's management services. The client is bound to a single Uri,
 * holds connection settings that callers may change, and exposes each service area as its own
 * interface through a get-only property. A caller gets an instance from
 * IAgentClientFactory.Create, adjusts timeouts, timestamping and certificates as needed, then
 * calls through the property for the service it needs.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.Serialization;
using System.IO;
using System.Threading.Tasks;
using System.Security.Cryptography.X509Certificates;
using WCFClientBase;
using Replay.Agent.Contracts.Transfer;
using Replay.Agent.Contracts.Pairing;
using Replay.Agent.Contracts.Rollback;
using Replay.Common.Contracts.Metadata;
using Replay.Common.Contracts.Metadata.Storage;
using Replay.Common.Contracts.Metadata.Oracle;
using Replay.Common.Contracts.Rollback;
using Replay.Common.Contracts.Transfer;
using Replay.Common.Contracts.CollectionDataContracts;
using Replay.Common.Contracts.Sql;
using Replay.Common.Contracts.Oracle;
using Replay.Common.Contracts.FileTransferring;
using Replay.Common.Contracts.Virtualization.HyperV;
using Replay.Common.Contracts.Pairing;
using Replay.Common.Contracts.ServiceHost;
using Replay.Common.Contracts.Metadata.Network;
using Replay.Common.Contracts.Metadata.Cluster;
using Replay.Common.Contracts.Metadata.System;
using Replay.Common.Contracts.Metadata.VolumeGroups;
using Replay.Common.Contracts.Repositories;

namespace Replay.Agent.Client
{
    /// <summary>
    /// Extends IClientAuthentication, so every client also provides the members that interface
    /// declares.
    /// </summary>
    public interface IAgentClient : IClientAuthentication
    {
        /// <summary>
        /// Has no setter, so the address cannot be changed through this interface; reaching another
        /// agent means asking the factory for a new client.
        /// </summary>
        Uri Uri { get; }
        bool IncludeTimestampIntoRequest { get; set; }
        /// <summary>
        /// Settable, unlike Uri, so a caller can change timeouts on an existing client without
        /// creating a new one.
        /// </summary>
        ClientTimeoutSettings TimeoutSettings { get; set; }
        /// <summary>
        /// Only a getter exists, so certificates are added to or removed from the returned
        /// collection itself rather than by assigning a new collection.
        /// </summary>
        X509CertificateCollection ClientCertificates { get; }
        IAgentMetadataManagement AgentMetadataManagement { get; }
        IAgentPairManagement AgentPairManagement { get; }
        IAgentServiceHostManagement AgentServiceHostManagement { get; }
        ICloudTransferManagement CloudTransferManagement { get; }
        IDiagnosticsManagement DiagnosticsManagement { get; }
        IDriverChangeLogsManagement DriverChangeLogsManagement { get; }
        IExchangeManagement ExchangeManagement { get; }
        IExchangeServerManagement ExchangeServerManagement { get; }
        IHyperVProtectionManagement HyperVProtectionManagement { get; }
        IOracleManagement OracleManagement { get; }
        IPowerShellManagement PowerShellManagement { get; }
        IRollbackManagement RollbackManagement { get; }
        IRrcRollbackManagement RrcRollbackManagement { get; }
        IServiceHostManagement ServiceHostManagement { get; }
        IShadowCopyManagement ShadowCopyManagement { get; }
        ISqlManagement SqlManagement { get; }
        ITransferManagement TransferManagement { get; }
        /// <summary>
        /// Sits beside TransferManagement as a separate interface, so the caller chooses which of
        /// the two to use; the Hyper-V group below repeats the same split.
        /// </summary>
        ITransferManagementDirectToTarget TransferManagementDirectToTarget { get; }
        /// <summary>
        /// From here down, each Hyper-V property mirrors an area above, such as cloud transfer,
        /// pairing, rollback and transfer, under a separate interface.
        /// </summary>
        IHyperVCloudTransferManagement HyperVCloudTransferManagement { get; }
        IHyperVMachineMetadataManagement HyperVMachineMetadataManagement { get; }
        IHyperVManagement HyperVManagement { get; }
        IHyperVPairManagement HyperVPairManagement { get; }
        IHyperVRollbackManagement HyperVRollbackManagement { get; }
        IHyperVServerMetadataManagement HyperVServerMetadataManagement { get; }
        IHyperVTransferManagement HyperVTransferManagement { get; }
        IHyperVTransferManagementDirectToTarget HyperVTransferManagementDirectToTarget { get; }
    }
}
