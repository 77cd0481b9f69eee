/*
 * Wraps the generated agent client's Hyper-V service proxies and turns server and cluster metadata
 * into the common AgentMetadata and AgentSummaryMetadata shapes. Metadata reads go through two
 * SingletonTask fields held per client, each run with a token linked to both the shutdown token
 * and the caller's token. Pairing, registry cleanup, protection and transfer calls are passed
 * straight to the proxies or through the base class's cancellation helpers. The constructor
 * decides once whether this client uses certificate authentication, and
 * VerifyConnectWithOptionalAuthentication reads that decision on every call.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading;
using Replay.Agent.Contracts.HyperV;
using Replay.Agent.Contracts.HyperV.Metadata;
using Replay.Agent.Contracts.HyperV.Pairing;
using Replay.Agent.Contracts.HyperV.Protection;
using Replay.Agent.Contracts.HyperV.RegistryCleaner;
using Replay.Common.Contracts.CollectionDataContracts;
using Replay.Common.Contracts.Metadata;
using Replay.Common.Contracts.Pairing;
using Replay.Common.Contracts.Virtualization.HyperV.Protection;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.HyperV.Agents;
using Replay.Core.Implementation.Agents;
using Replay.Common.Contracts.Virtualization.HyperV;
using Replay.Common.Implementation.Utilities;

namespace Replay.Core.Implementation.HyperV.Agents
{
    public class HyperVServerAgentClient : AgentClient, IHyperVServerAgentClient
    {
        #region Fields

        /// <summary>
        /// Set only in the constructor; when true, VerifyConnectWithOptionalAuthentication always
        /// passes useNtlm as false to the base class.
        /// </summary>
        private readonly bool _useCertificate;

        /// <summary>
        /// Created with the client and never reassigned here, so every GetServerMetadata call on
        /// this client goes through the same task holder.
        /// </summary>
        private SingletonTask<HyperVServerSummary> _getServerMetadataTask = new SingletonTask<HyperVServerSummary>();

        /// <summary>
        /// Same pattern as the server metadata holder, but used only by GetClusterMetadata.
        /// </summary>
        private SingletonTask<AgentMetadata> _getClusterMetadataTask = new SingletonTask<AgentMetadata>();

        #endregion

        #region Constructor

        public HyperVServerAgentClient(
            AgentCredentials credentials,
            Agent.Client.IAgentClient generatedAgentClient,
            IAgentsProvider agentsProvider,
            CancellationToken shutdownCancellationToken)
            : base(credentials, generatedAgentClient, shutdownCancellationToken)
        {
            // True when no credentials are given, or when any known cluster or server agent has
            // the same host URI, user name and decrypted password. The null check comes first and
            // short-circuits, so IsSameHost never receives null credentials and agentsProvider is
            // not read in that case.
            _useCertificate = credentials == null || agentsProvider.HyperVClusterAgents.Values.Any(x => IsSameHost(x.Descriptor, credentials)) ||
                              agentsProvider.HyperVServerAgents.Values.Any(x => IsSameHost(x.Descriptor, credentials));
        }

        #endregion

        #region Public Members

        public override AgentMetadata GetCurrentMetadata(MetadataCredentials metadataCredentials, CancellationToken cancellationToken)
        {
            // Every field of the wrapper below is copied from this result, so a null result would
            // throw on the first property access.
            var serverMetadata = GetServerMetadata(metadataCredentials, cancellationToken);
            var wrapper = new AgentMetadata
            {
                HyperVServerMetadata = serverMetadata,
                Version = serverMetadata.AgentVersion,
                AgentId = serverMetadata.ServerId,
                HostName = serverMetadata.DisplayName,
                OSVersion = serverMetadata.OSFamily,
                Processors = serverMetadata.Processors,
                FullyQualifiedDomainName = serverMetadata.FullyQualifiedDomainName,
                IPAddresses = serverMetadata.IPAddresses,
            };

            return wrapper;
        }

        public override AgentSummaryMetadata GetCurrentSummaryMetadata(MetadataCredentials metadataCredentials, CancellationToken cancellationToken)
        {
            try
            {
                // Any failure from the task holder that arrives as an AggregateException is
                // handled by the catch below.
                var serverMetadata = GetServerMetadata(metadataCredentials, cancellationToken);
                var wrapper = new AgentSummaryMetadata();
                wrapper.AgentId = serverMetadata.ServerId;
                wrapper.HyperVServerMetadata = serverMetadata;
                return wrapper;
            }
            catch (AggregateException ex)
            {
                // The exception is unwrapped only when the aggregate's inner exception is a
                // ClientServerErrorException that itself carries an inner exception. In that case
                // the ClientServerErrorException is thrown instead of the aggregate.
                WCFClientBase.ClientServerErrorException innerEx = ex.InnerException as WCFClientBase.ClientServerErrorException;
                if (innerEx != null && innerEx.InnerException != null)
                {
                    // We only want to push the actual exception going across the wire since there is no correlation to calls.
                    // Otherwise we may cause subscribers to stack overflow when they dispose of their .Subscribe() object.
                    throw ex.InnerException;
                }

                // Otherwise pass it along
                throw;
            }
        }

        [SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope", Justification = "The object 'newTask' cannot be disposed here because it might be used by other threads.")]
        public override AgentMetadata GetClusterMetadata(MetadataCredentials metadataCredentials, CancellationToken cancellationToken)
        {
            // The linked source cancels when either the shutdown token or the caller's token
            // cancels. It is disposed as soon as Execute returns.
            using (var linkedTokenSource = CancellationTokenSource.CreateLinkedTokenSource(ShutdownCancellationToken, cancellationToken))
            {
                return _getClusterMetadataTask.Execute(() => GeneratedAgentClient.HyperVServerMetadataManagement.GetClusterMetadata(metadataCredentials), linkedTokenSource.Token);
            }
        }

        public override AgentSummaryMetadata GetClusterSummaryMetadata(MetadataCredentials metadataCredentials, CancellationToken cancellationToken)
        {
            // This assumes the cluster metadata carries HyperVServerMetadata, because AgentId is
            // read from it without a null check.
            AgentMetadata metadata = GetClusterMetadata(metadataCredentials, cancellationToken);
            var wrapper = new AgentSummaryMetadata
            {
                AgentId = metadata.HyperVServerMetadata.ServerId,
                HyperVServerMetadata = metadata.HyperVServerMetadata,
                ClusterMetadata = metadata.ClusterMetadata
            };

            return wrapper;
        }

        #endregion

        #region IHyperVServerAgentClient

        public IEnumerable<Guid> GetPairedAgentIds()
        {
            HyperVAgentPairingSettings pairSettings = GeneratedAgentClient.HyperVPairManagement.GetPairingSettings();
            // ToList materializes the ids, so callers get a fixed snapshot and do not re-run the
            // Select on the settings.
            return pairSettings.PairedAgentsSettings.Select(x => x.AgentId).ToList();
        }

        public void RemovePairedAgentsSettings(IEnumerable<Guid> agentIds)
        {
            // agentIds is enumerated exactly once here, and a null argument fails inside ToList
            // before any remote call is made.
            GuidCollection idsToRemove = new GuidCollection(agentIds.ToList());
            GeneratedAgentClient.HyperVPairManagement.RemovePairing(idsToRemove);
        }

        public void CleanOrphanedRegistryKeys()
        {
            GeneratedAgentClient.HyperVManagement.CleanOrphanedRegistryKeys();
        }

        public HyperVOrphanedRegistryKeysCleanStatus GetRegistryCleanStatus()
        {
            return GeneratedAgentClient.HyperVManagement.GetRegistryCleanStatus();
        }

        public void SetVirtualMachineProtectionSettings(VirtualMachineProtectionSettingsCollection virtualMachinesProtectionSettings, CancellationToken cancellationToken)
        {
            // Unlike GetSharedVirtualDisks, this uses ExecuteWithCancellation, so no result is
            // returned to the caller.
            ExecuteWithCancellation(() => GeneratedAgentClient.HyperVServerMetadataManagement.StartSetVirtualMachineProtectionSettings(virtualMachinesProtectionSettings),
               cancellationToken);
        }

        #endregion

        #region Private Members

        public override Guid VerifyConnectWithOptionalAuthentication(bool useNtlm, CancellationToken cancellationToken)
        {
            // The caller's NTLM choice is overridden whenever the constructor chose certificate
            // authentication.
            if (_useCertificate)
            {
                useNtlm = false;
            }

            return base.VerifyConnectWithOptionalAuthentication(useNtlm, cancellationToken);
        }

        public HyperVSharedVhdxCollection GetSharedVirtualDisks(CancellationToken cancellationToken)
        {
            // Uses the base helper that returns a value, so the shared VHDX collection becomes
            // this method's result.
            return CallWithCancellation(() => GeneratedAgentClient.HyperVServerMetadataManagement.StartGetSharedVirtualDisks(), cancellationToken);
        }

        public ProtectedVolumesCollection UpdateProtectedVolumeFiles(Guid snapshotSetId, VolumesProtectionRequest request)
        {
            // The snapshot set id is sent as text using Guid.ToString's default hyphenated form,
            // for example 0f8fad5b-d9cb-469f-a165-70867728950e.
            return GeneratedAgentClient.HyperVTransferManagement.UpdateProtectedVolumeFiles(snapshotSetId.ToString(), request);
        }

        /// <inheritdoc />
        public ProtectedVolumesCollection ProtectVirtualMachineVolumes(VolumesProtectionRequest request)
        {
            return GeneratedAgentClient.HyperVProtectionManagement.ProtectVirtualMachineVolumes(request);
        }

        public IEnumerable<string> GetVirtualDiskPaths(Guid snapshotSetId, string volumeGuidName)
        {
            // Passes the id as text in the same form as UpdateProtectedVolumeFiles, together with
            // the volume GUID name unchanged.
            return GeneratedAgentClient.HyperVTransferManagement.GetVirtualDiskPaths(snapshotSetId.ToString(), volumeGuidName);
        }

        private bool IsSameHost(AgentDescriptor descriptor, AgentCredentials credentials)
        {
            // The descriptor's URI must equal this client's proxy URI, and its credentials must be
            // present. Both the user name and the decrypted password must also match by ordinal
            // string equality. A descriptor without credentials never counts as the same host.
            return descriptor.HostUri == GeneratedAgentClient.Uri
                   && descriptor.Credentials != null
                   && descriptor.Credentials.UserName == credentials.UserName
                   && descriptor.Credentials.PasswordDecrypted == credentials.PasswordDecrypted;
        }

        private HyperVServerSummary GetServerMetadata(MetadataCredentials metadataCredentials, CancellationToken cancellationToken)
        {
            // Uses the same linked-token pattern as GetClusterMetadata. It is shared by
            // GetCurrentMetadata and GetCurrentSummaryMetadata.
            using (var linkedTokenSource = CancellationTokenSource.CreateLinkedTokenSource(ShutdownCancellationToken, cancellationToken))
            {
                return _getServerMetadataTask.Execute(() => GeneratedAgentClient.HyperVServerMetadataManagement.GetServerMetadata(metadataCredentials), linkedTokenSource.Token);
            }
        }

        #endregion
    }
}
