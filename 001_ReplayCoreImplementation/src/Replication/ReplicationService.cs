/*
 * Manages replication pairings between this core and remote cores. As the sending side, it
 * verifies a remote host, stamps this core's identity onto a pairing request or demand, sends it,
 * and records the remote core as a slave core. As the receiving side, it matches incoming pairings
 * to known master cores by id and by client certificate thumbprint, and creates, reuses, merges or
 * deletes them. All remote cores live in one shared remote cores storage. A snapshot of that
 * storage is written to the "RemoteCores" setting whenever cores are added or deleted, and it is
 * rebuilt from that setting in Initialize and RestoreConfiguration. Shared checks cover
 * self-pairing, duplicate pairing, version compatibility, repository readiness and free space.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.ServiceModel.Web;
using System.Threading;

using Replay.Common.Contracts;
using Replay.Common.Contracts.ApplicationId;
using Replay.Common.Contracts.Appliance;
using Replay.Common.Contracts.Metadata;
using Replay.Common.Contracts.Repositories;
using Replay.Common.WhiteLabeling.Contracts;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.Agents.Configuration;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.Configuring;
using Replay.Core.Contracts.Events;
using Replay.Core.Contracts.Events.EventDefinitions.Replication.Pairing;
using Replay.Core.Contracts.O3E.Phantom;
using Replay.Core.Contracts.Repositories;
using Replay.Core.Contracts.Replication;
using Replay.Core.Contracts.Replication.Exceptions;
using Replay.Core.Contracts.Replication.Jobs;
using Replay.Core.Contracts.Replication.Pairing;
using Replay.Core.Contracts.Replication.SeedDrive;
using Replay.Core.Contracts.Settings;
using Replay.Core.Implementation.Configuring;
using Replay.Logging;
using Replay.Localization.Base.Contracts;
using Replay.ServiceHost.Contracts.Certificates;
using Replay.ServiceHost.Contracts.Configuration;
using Replay.ServiceHost.Contracts.Services;
using Replay.Common.Implementation.Utilities.CollectionAlgorithms;
using Replay.Core.Implementation.Replication.Jobs;
using Replay.ServiceHost.Implementation.Configuration;

namespace Replay.Core.Implementation.Replication
{
    /// <summary>
    /// The replication service.
    /// </summary>
    /* Suppressing this Warning is just karma of ReplicationService class to be excessively coupled. */
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling", Justification = "This is karma of ReplicationService class to be excessively coupled")]
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1063:ImplementIDisposableCorrectly", Justification = "No sense to override the base class Dispose.")]
    [Replay.Common.Ioc.DependsOnService(typeof(Core.Contracts.Agents.IAgentsService))]
    public class ReplicationService :
        AgentsConfigurableServiceBase<ReplicationServiceConfiguration, AgentReplicationSettings>,
        IReplicationServiceInternal
    {
        #region Field(s)

        /// <summary>
        /// The job canceling timeout.
        /// </summary>
        private static readonly TimeSpan JobCancelingTimeout = new TimeSpan(0, 0, 30);

        /// <summary>
        /// The oldest supported master core version.
        /// </summary>
        private static readonly Version OldestSupportedMasterCoreVersion = new Version(6, 0, 1, 0);

        #endregion

        #region Constants

        /// <summary>
        /// Namespace name.
        /// </summary>
        public const string ReplicationConfigurationNamespaceName = "Replication";

        /// <summary>
        /// Service config's name.
        /// </summary>
        public const string ServiceConfigurationName = "ReplicationService";

        /// <summary>
        /// Key name.
        /// </summary>
        public const string RemoteCoresConfigurationName = "RemoteCores";

        /// <summary>
        /// Minimal required free space of an O3E repository.
        /// </summary>
        private const int MinimalRequiredO3ESpace = 52428800;

        #endregion

        #region Static Fields

        /// <summary>
        /// Logger instance.
        /// </summary>
        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

        #endregion

        #region Fields

        /// <summary>
        /// Certificate service instance.
        /// </summary>
        private readonly ICertificateService _certificateService;

        /// <summary>
        /// The remote slave core factory.
        /// </summary>
        private readonly IRemoteSlaveCoreFactory _remoteSlaveCoreFactory;

        /// <summary>
        /// The remote master core factory.
        /// </summary>
        private readonly IRemoteMasterCoreFactory _remoteMasterCoreFactory;

        /// <summary>
        /// The agents provider.
        /// </summary>
        private readonly IAgentsProvider _agentsProvider;

        /// <summary>
        /// The agents service events provider.
        /// </summary>
        private readonly IAgentsServiceEventsProvider _agentsServiceEventsProvider;

        /// <summary>
        /// The remote cores storage.
        /// </summary>
        private readonly IRemoteCoresStorage _remoteCoresStorage;

        /// <summary>
        /// The event generator.
        /// </summary>
        private readonly IEventGenerator _eventGenerator;

        /// <summary>
        /// The core replication client factory.
        /// </summary>
        private readonly ICoreReplicationClientFactory _coreReplicationClientFactory;

        /// <summary>
        /// The repositories provider.
        /// </summary>
        private readonly IRepositoriesProvider _repositoriesProvider;

        /// <summary>
        /// The background jobs provider.
        /// </summary>
        private readonly IBackgroundJobsProvider _backgroundJobsProvider;

        /// <summary>
        /// The white labeling service.
        /// </summary>
        private readonly IWhiteLabelingService _whiteLabelingService;

        /// <summary>
        /// The repositories maintenance manager.
        /// </summary>
        private readonly IRepositoriesMaintenanceManager _repositoriesMaintenanceManager;

        /// <summary>
        /// The seed drive service.
        /// </summary>
        private readonly ISeedDriveService _seedDriveService;

        /// <summary>
        /// The background job service.
        /// </summary>
        private readonly IBackgroundJobService _backgroundJobService;

        /// <summary>
        /// The this core summary info.
        /// </summary>
        private readonly RemoteCoreSummaryInfo _thisCoreSummaryInfo;

        /// <summary>
        /// The this core features provider.
        /// </summary>
        private readonly ICoreFeaturesProvider _coreFeaturesProvider;

        #endregion

        #region Constructors and Destructors

        /// <summary>
        /// Initializes a new instance of the <see cref="ReplicationService"/> class.
        /// </summary>
        public ReplicationService(
            IConfigurationService configurationService,
            ICertificateService certificateService,
            IApplicationIdService coreIdService,
            ICoreReplicationClientFactory coreReplicationClientFactory,
            IRemoteSlaveCoreFactory remoteSlaveCoreFactory,
            IRemoteMasterCoreFactory remoteMasterCoreFactory,
            IRepositoriesProvider repositoriesProvider,
            IRepositoriesMaintenanceManager repositoriesMaintenanceManager,
            IBackgroundJobsProvider backgroundJobsProvider,
            IWhiteLabelingService whiteLabelingService,
            ICoreSettingsService coreSettingsService,
            IAgentsProvider agentProvider,
            IAgentsServiceEventsProvider agentsServiceEventsProvider,
            IRemoteCoresStorage remoteCoresStorage,
            IEventGenerator eventGenerator,
            ISeedDriveService seedDriveService,
            ICoreMetadataService coreMetadataService,
            IBackgroundJobService backgroundJobService,
            ICoreFeaturesProvider coreFeaturesProvider)
            : base(configurationService.OpenChildNamespace(ReplicationConfigurationNamespaceName), ServiceConfigurationName, true)
        {
            // The injected collaborators are only stored here; the remote cores storage is not
            // filled until Initialize or RestoreConfiguration reads the saved configuration.
            _repositoriesProvider = repositoriesProvider;
            _certificateService = certificateService;
            _remoteSlaveCoreFactory = remoteSlaveCoreFactory;
            _remoteMasterCoreFactory = remoteMasterCoreFactory;
            _coreReplicationClientFactory = coreReplicationClientFactory;
            _whiteLabelingService = whiteLabelingService;
            _agentsProvider = agentProvider;
            _agentsServiceEventsProvider = agentsServiceEventsProvider;
            _remoteCoresStorage = remoteCoresStorage;
            _eventGenerator = eventGenerator;
            _backgroundJobsProvider = backgroundJobsProvider;
            _seedDriveService = seedDriveService;
            _backgroundJobService = backgroundJobService;
            _coreFeaturesProvider = coreFeaturesProvider;
            _repositoriesMaintenanceManager = repositoriesMaintenanceManager;

            // Each time the storage reports a core added to replication, the whole remote-cores
            // snapshot is written again, so the persisted setting keeps up with additions made
            // anywhere in this class.
            _remoteCoresStorage.CoreAddedToReplication += (sender, args) => WriteConfiguration();

            // This core's identity is captured once, at construction: version, core id and display
            // name. A later change to the display name is not reflected in pairings sent
            // afterwards. The replication-only repository flag is true only on an appliance whose
            // model is not PlayerSQA.
            _thisCoreSummaryInfo = new RemoteCoreSummaryInfo
            {
                Version = coreMetadataService.GetCurrentBasic().Version,
                Id = coreIdService.CoreId,
                HostName = coreSettingsService.ReadConfiguration().DisplayName,
                IsReplicationOnlyRepositorySupported = _coreFeaturesProvider.IsAppliance &&
                    _coreFeaturesProvider.ApplianceModel != ApplianceModelType.PlayerSQA,
            };
        }

        /// <summary>
        /// The replicate agent.
        /// </summary>
        public event EventHandler<RemoteAgentReplicationEventArgs> ReplicateAgent;

        #endregion

        #region Properties

        /// <summary>
        /// Gets the remote cores storage.
        /// </summary>
        protected IRemoteCoresStorage RemoteCoresStorage => _remoteCoresStorage;

        /// <summary>
        /// Gets the remote master cores count.
        /// </summary>
        protected int RemoteMasterCoresCount => _remoteCoresStorage.AllMasterCores.Count();

        /// <summary>
        /// Gets the remote slave cores count.
        /// </summary>
        protected int RemoteSlaveCoresCount => _remoteCoresStorage.AllSlaveCores.Count();

        #endregion

        #region Public Methods and Operators

        /// <summary>
        /// The verify core pairing ability by demand.
        /// </summary>
        /// <param name="hostUri">
        /// The host uri.
        /// </param>
        /// <param name="credentials">
        /// The credentials.
        /// </param>
        /// <returns>
        /// The <see cref="Guid"/>.
        /// </returns>
        public Guid VerifyCorePairingAbilityByDemand(Uri hostUri, BaseCredentials credentials)
        {
            // A demand carries credentials, so the descriptor holds both the URI and the
            // credentials used to reach the remote core.
            var remoteCoreDescriptor = new RemoteCoreDescriptor
            {
                Uri = hostUri,
                Credentials = credentials
            };

            // Overload resolution picks the private descriptor overload. It turns transport and
            // authorization failures into replication-specific exceptions before any local checks
            // run.
            RemoteCoreSummaryInfo coreSummaryInfo = VerifyCorePairingAbilityByDemand(remoteCoreDescriptor);

            // The remote id must differ from this core's id, and no slave core may already be
            // stored under that id. Either violation throws before the id is returned.
            VerifyCoreId(coreSummaryInfo.Id);
            VerifyExistingPairingForSlave(coreSummaryInfo.Id);

            return coreSummaryInfo.Id;
        }

        /// <summary>
        /// The verify core pairing ability by request.
        /// </summary>
        /// <param name="hostUri">
        /// The host uri.
        /// </param>
        /// <returns>
        /// The <see cref="Guid"/>.
        /// </returns>
        public Guid VerifyCorePairingAbilityByRequest(Uri hostUri)
        {
            // A request carries no credentials; only the host URI is set, so the remote call is
            // made without authentication.
            var remoteCoreDescriptor = new RemoteCoreDescriptor
            {
                Uri = hostUri,
            };

            // Calls the private request overload. On an unauthorized reply, that overload tells
            // invalid credentials apart from an older remote core.
            RemoteCoreSummaryInfo coreSummaryInfo = VerifyCorePairingAbilityByRequest(remoteCoreDescriptor);

            VerifyCoreId(coreSummaryInfo.Id);
            VerifyExistingPairingForSlave(coreSummaryInfo.Id);

            return coreSummaryInfo.Id;
        }

        /// <summary>
        /// The get core id by descriptor.
        /// </summary>
        /// <param name="descriptor">
        /// The remote core descriptor.
        /// </param>
        /// <returns>
        /// The <see cref="Guid"/>.
        /// </returns>
        public Guid GetCoreIdByDescriptor(RemoteCoreDescriptor descriptor)
        {
            // The client is built from the descriptor's URI and credentials. Only the two wrapper
            // exception types below are translated; any other exception passes through unchanged.
            ICoreReplicationClient coreClient = _coreReplicationClientFactory.Create(
                descriptor.Uri,
                descriptor.Credentials);
            try
            {
                return coreClient.GetCoreIdByDescriptor();
            }
            catch (WCFClientBase.ClientServerErrorException e)
            {
                // The inner exception is preferred as the cause, so callers see the real transport
                // error; the wrapper itself is used only when there is no inner exception.
                throw new Contracts.Replication.UnableToConnectToRemoteServerException(ReplicationLocalization.UnableToConnectToRemoteServer, e.InnerException ?? e);
            }
            catch (WCFClientBase.HttpUnauthorizedRequestException ex)
            {
                // An unauthorized reply becomes an InvalidOperationException whose message names
                // the white-labeled core product, with the same inner-or-wrapper rule for the
                // cause.
                throw new InvalidOperationException(SafeFormatter.Format(CultureInfo.CurrentCulture, ReplicationLocalization.UnableToConnectToRemoteServerWithInvalidCredentials, _whiteLabelingService.WhiteLabelingInfo.CoreProductName), ex.InnerException ?? ex);
            }
        }

        /// <summary>
        /// The get remote core available repositories.
        /// </summary>
        /// <returns>
        /// The Replay.Core.Contracts.Repositories.RepositoryInfoCollection.
        /// </returns>
        public RepositoryInfoCollection GetAvailableRepositories()
        {
            // Without a remote core's info, only DVM repositories are offered. Each is projected
            // to its full RepositoryInfo.
            List<RepositoryInfo> repositoryInfos = GetAvailableRepositoriesInternal()
                .Select(x => x.GetInfo())
                .ToList();

            return new RepositoryInfoCollection(repositoryInfos);
        }

        /// <summary>
        /// The get available repositories.
        /// </summary>
        /// <param name="coreInfo">
        /// The core info.
        /// </param>
        /// <returns>
        /// The Replay.Core.Contracts.Repositories.RepositoryInfoCollection.
        /// </returns>
        public RepositoryInfoCollection GetAvailableRepositories(RemoteCoreSummaryInfo coreInfo)
        {
            // With a remote core's info, the set depends on that core's version (see the internal
            // overload). For example, a core at the development version also gets O3E phantom
            // repositories.
            List<RepositoryInfo> repositoryInfos = GetAvailableRepositoriesInternal(coreInfo)
                .Select(x => x.GetInfo())
                .ToList();

            return new RepositoryInfoCollection(repositoryInfos);
        }

        /// <summary>
        /// The get available repositories summaries.
        /// </summary>
        /// <param name="coreInfo">
        /// The core info.
        /// </param>
        /// <returns>
        /// The Replay.Core.Contracts.Repositories.RepositorySummaryInfoCollection.
        /// </returns>
        public RepositorySummaryInfoCollection GetAvailableRepositoriesSummaries(RemoteCoreSummaryInfo coreInfo)
        {
            // Same version-dependent repository set as GetAvailableRepositories(coreInfo),
            // projected to the lighter summary form instead of full info.
            List<RepositorySummaryInfo> repositoryInfos = GetAvailableRepositoriesInternal(coreInfo)
                .Select(x => x.GetSummaryInfo())
                .ToList();

            return new RepositorySummaryInfoCollection(repositoryInfos);
        }

        /// <summary>
        /// The get available repositories summaries.
        /// </summary>
        /// <returns>
        /// The Replay.Core.Contracts.Repositories.RepositorySummaryInfoCollection.
        /// </returns>
        public RepositorySummaryInfoCollection GetAvailableRepositoriesSummaries()
        {
            // Summary form of the DVM-only repository set used when no remote core info is given.
            List<RepositorySummaryInfo> repositoryInfos = GetAvailableRepositoriesInternal()
                .Select(x => x.GetSummaryInfo())
                .ToList();

            return new RepositorySummaryInfoCollection(repositoryInfos);
        }

        /// <summary>
        /// The get remote master cores for demand.
        /// </summary>
        /// <param name="descriptor">
        /// The descriptor.
        /// </param>
        /// <returns>
        /// The Replay.Core.Contracts.Replication.RemoteCoreSummaryInfoCollection.
        /// </returns>
        public RemoteCoreSummaryInfoCollection GetRemoteMasterCoresForDemand(RemoteCoreDescriptor descriptor)
        {
            // Asks the remote host, using the descriptor's credentials, which master cores it can
            // accept by demand.
            ICoreReplicationClient coreClient = _coreReplicationClientFactory.Create(descriptor.Uri,
                                                                                     descriptor.Credentials);
            try
            {
                return coreClient.GetRemoteMasterCoresForDemand();
            }
            catch (WCFClientBase.ClientServerErrorException e)
            {
                // A MissingMethodException inside the wrapper means the remote side lacks this
                // operation. It is reported as an older core that cannot take part in demand
                // replication.
                if (e.InnerException is MissingMethodException)
                {
                    throw new OldCoreConnectedException(ReplicationLocalization.TheVersionOfTheRemoteCoreDoesNotSupportDemandTypeOfReplicationWithThisCore);
                }

                // Any other client-server error is rethrown as is, keeping its original stack
                // trace.
                throw;
            }
        }

        /// <summary>
        /// The get core id by url.
        /// </summary>
        /// <param name="hostUri">
        /// The host uri.
        /// </param>
        /// <returns>
        /// The <see cref="Guid"/>.
        /// </returns>
        public Guid GetCoreIdByUrl(Uri hostUri)
        {
            // Built from the URI alone, with no credentials. The private request-verification path
            // also uses this call to probe whether a remote core answers at all.
            ICoreReplicationClient coreClient = _coreReplicationClientFactory.Create(hostUri);
            try
            {
                return coreClient.GetCoreIdByUrl();
            }
            catch (WCFClientBase.ClientServerErrorException e)
            {
                throw new Contracts.Replication.UnableToConnectToRemoteServerException(ReplicationLocalization.UnableToConnectToRemoteServer, e.InnerException ?? e);
            }
            catch (WCFClientBase.HttpUnauthorizedRequestException ex)
            {                
                throw new InvalidOperationException(SafeFormatter.Format(CultureInfo.CurrentCulture, ReplicationLocalization.UnableToConnectToRemoteServerWithInvalidCredentials, _whiteLabelingService.WhiteLabelingInfo.CoreProductName), ex.InnerException ?? ex);
            }
        }

        /// <summary>
        /// The get remote core available repositories.
        /// </summary>
        /// <param name="descriptor">
        /// The descriptor.
        /// </param>
        /// <returns>
        /// The Replay.Core.Contracts.Repositories.RepositoryInfoCollection.
        /// </returns>
        public RepositoryInfoCollection GetRemoteCoreRepositories(RemoteCoreDescriptor descriptor)
        {
            ICoreReplicationClient coreClient = _coreReplicationClientFactory.Create(
                descriptor.Uri,
                descriptor.Credentials);
            // This core's own summary info is passed along with the call, so the remote core knows
            // which core is asking for its repositories.
            return coreClient.GetRemoteCoreRepositories(GetCoreSummaryInfo());
        }

        /// <summary>
        /// The get remote core available repositories.
        /// </summary>
        /// <param name="hostUri">
        /// The host uri.
        /// </param>
        /// <returns>
        /// The Replay.Core.Contracts.Repositories.RepositoryInfoCollection.
        /// </returns>
        public RepositoryInfoCollection GetRemoteCoreRepositoriesForDemand(Uri hostUri)
        {
            // The demand variant is built from the host URI only, without credentials and without
            // this core's summary.
            ICoreReplicationClient coreClient = _coreReplicationClientFactory.Create(hostUri);
            return coreClient.GetRemoteCoreRepositoriesForDemand();
        }

        /// <summary>
        /// The send pairing request.
        /// </summary>
        /// <param name="hostUri">
        /// The host uri.
        /// </param>
        /// <param name="pairingRequest">
        /// The pairing request.
        /// </param>
        /// <returns>
        /// System.Guid.
        /// </returns>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "I catch all exception here.")]
        public virtual Guid SendPairingRequest(Uri hostUri, ReplicationPairingRequest pairingRequest)
        {
            // Flow: verify the remote core, fill in this core's identity, send the request, then
            // store the reply as a new slave core. Every failure on the way is logged with the
            // host and rethrown.
            Guid coreId;
            try
            {
                // Throws for self-pairing, an existing slave core with the same id, bad
                // credentials, an old core or an unreachable host, all before anything is sent.
                VerifyCorePairingAbilityByRequest(hostUri);

                ICoreReplicationClient coreClient = _coreReplicationClientFactory.Create(hostUri);
                // Must run before RequestPairing: it stamps this core's id, version, flag and
                // client certificate onto the request, and rejects a request that already carries
                // an id or a certificate.
                PopulateRemoteMasterCoreInfo(pairingRequest);
                RemoteCoreSummaryInfo remoteCoreSummaryInfo = coreClient.RequestPairing(pairingRequest);
                // The name the remote core returns is made unique among stored slave cores, so a
                // second remote called "Core" is stored as "Core1".
                remoteCoreSummaryInfo.HostName = GetUniqueRemoteSlaveCoreName(remoteCoreSummaryInfo.HostName);
                
                // The slave core is created with the configured cache lifetime. True is passed
                // here, whereas SendPairingDemand passes false for the same parameter.
                IRemoteSlaveCore remoteSlaveCore = _remoteSlaveCoreFactory.Create(
                    hostUri,
                    CurrentConfiguration.CacheLifetime,
                    true);

                // The unique host name set above goes into the pairing state, and the core is only
                // then added to storage.
                remoteSlaveCore.SetPairingRequest(hostUri, remoteCoreSummaryInfo);
                _remoteCoresStorage.AddSlaveCore(remoteSlaveCore);

                coreId = remoteSlaveCore.Id;

                // The event refers to the remote core by the id taken from its reply.
                _eventGenerator.GenerateEvent<ReplicationRequestSentToRemoteSlaveCoreEvent, RemoteSlaveCoreEventDetailsInfo>(new RemoteSlaveCoreEventDetailsInfo(remoteCoreSummaryInfo.Id));
            }
            catch (Exception e)
            {
                // The failure is logged with the host URI and then rethrown unchanged. A slave
                // core added before the failure stays in storage.
                _logger.ErrorException(e, "Failed to add remote slave core '{0}'.", hostUri);
                throw;
            }

            return coreId;
        }

        /// <summary>
        /// The handle pairing request.
        /// </summary>
        /// <param name="pairingRequest">
        /// The pairing request.
        /// </param>
        /// <returns>
        /// The summary info of this core.
        /// </returns>
        public RemoteCoreSummaryInfo HandlePairingRequest(ReplicationPairingRequest pairingRequest)
        {
            // Incoming side of a pairing request: this core acts as the slave, and the sender
            // becomes a master core identified by its id and its client certificate thumbprint.
            _logger.Debug(
                "Handling pairing request for the remote master core '{0}' ({1})",
                pairingRequest.RemoteCoreSummaryInfo.HostName,
                pairingRequest.RemoteCoreSummaryInfo.Id);

            // Rejects a sender with this core's own id, a master version newer than this core, or
            // a master older than the oldest supported version.
            VerifyCorePairingAbility(pairingRequest.RemoteCoreSummaryInfo);

            // The first lookup uses the id the sender claims. The certificate is deserialized
            // next, because its thumbprint drives every later match.
            IRemoteMasterCore masterCore = _remoteCoresStorage.AllMasterCores
                .GetValueOrDefault(pairingRequest.RemoteCoreSummaryInfo.Id);

            X509Certificate2 clientCertificate = _certificateService.DeserializeCertificate(pairingRequest.ClientCertificate);

            if (masterCore == null)
            {
                _logger.Trace("Trying find existing core by clients' certificate thumbprint");
                // A core found only by thumbprint is reused only if it was deleted permanently. A
                // live core found this way is left for the mismatch check below, which rejects it.
                var restoredCore = _remoteCoresStorage.AllMasterCores.FindByThumbprint(clientCertificate.Thumbprint);
                if (restoredCore != null && restoredCore.State == ReplicationPairingState.DeletedPermanently)
                {
                    _logger.Warn(
                        "Deleted core that is found by clients' certificate thumbprint ({0}) has id mismatch (saved core id: {1}, actual core id {2}). Will use actual core id. ",
                        clientCertificate.Thumbprint,
                        restoredCore.Id,
                        pairingRequest.RemoteCoreSummaryInfo.Id);
                    
                    // The restored core keeps its saved id. It enters the deleted-core branch
                    // below and is removed, and a fresh core is then created under the id the
                    // sender supplied.
                    masterCore = restoredCore;
                }
            }

            if (masterCore != null)
            {
                if (masterCore.State == ReplicationPairingState.DeletedPermanently)
                {
                    // A permanently deleted core is purged completely: removed from storage, its
                    // client certificate dropped and the core disposed. Control then falls through
                    // to create a new master core.
                    DeleteMasterCore(masterCore, true, true);
                }
                else
                {
                    // An existing live core is accepted only if the thumbprint of the certificate
                    // just presented maps to that same core. A different certificate, or none
                    // found, throws a mismatch error.
                    IRemoteMasterCore core = _remoteCoresStorage.AllMasterCores.FindByThumbprint(clientCertificate.Thumbprint);
                    if (core == null || core.Id != masterCore.Id)
                    {
                        throw new ReplicationException(ReplicationLocalization.CoreIdMismatchesClientCertificate);
                    }

                    // The known core takes the new request itself and no new core is created; this
                    // core's summary is returned to the sender.
                    masterCore.ReceivePairingRequest(pairingRequest);
                    _logger.Debug(
                        "Finished handling request for the remote master core '{0}' ({1}).",
                        pairingRequest.RemoteCoreSummaryInfo.HostName,
                        pairingRequest.RemoteCoreSummaryInfo.Id);

                    return _thisCoreSummaryInfo;
                }
            }

            // New master cores get a display name that is unique among master cores, following the
            // same suffix counter as slave cores.
            pairingRequest.RemoteCoreSummaryInfo.HostName =
                GetUniqueRemoteMasterCoreName(pairingRequest.RemoteCoreSummaryInfo.HostName);

            _logger.Debug("Unique name for remote master core is '{0}'", pairingRequest.RemoteCoreSummaryInfo.HostName);

            // Check remote master with same thumbprint is already belongs to current slave core.
            masterCore = _remoteCoresStorage.AllMasterCores.FindByThumbprint(clientCertificate.Thumbprint);
            // Any master core still holding this thumbprint at this point belongs to a different
            // id, so the request is refused rather than given a second core entry.
            if (masterCore != null)
            {
                throw new ReplicationException(ReplicationLocalization.CoreIdMismatchesClientCertificate);
            }

            // The sender's certificate is registered on the server before the core is created, so
            // later calls from that master can be authenticated.
            _certificateService.AddClientCertificateToServer(clientCertificate);

            // The new master core is keyed by its certificate thumbprint. It receives the request
            // before being added, so it is stored in its pending state.
            var newMasterCore = _remoteMasterCoreFactory.Create(clientCertificate.Thumbprint);

            newMasterCore.ReceivePairingRequest(pairingRequest);
            _remoteCoresStorage.AddMasterCore(newMasterCore);

            _logger.Debug(
                "Finished handling request for the remote master core '{0}' ({1}).",
                pairingRequest.RemoteCoreSummaryInfo.HostName,
                pairingRequest.RemoteCoreSummaryInfo.Id);

            // by default master cores are not paired automatically and require a manual approval
            _eventGenerator.GenerateEvent<ReplicationRequestReceivedFromRemoteMasterCoreEvent, RemoteMasterCoreEventDetailsInfo>(new RemoteMasterCoreEventDetailsInfo(pairingRequest.RemoteCoreSummaryInfo.Id));

            return _thisCoreSummaryInfo;
        }

        /// <summary>
        /// Adds the agents by request.
        /// </summary>
        /// <param name="coreId">The core unique identifier.</param>
        /// <param name="addAgentsRequest">The add agents request.</param>
        /// <returns>Job's ID.</returns>
        // ReSharper disable once VirtualMemberNeverOverriden.Global
        public virtual Guid AddAgentsByRequest(Guid coreId, AddAgentsRequest addAgentsRequest)
        {
            // The slave core is taken by indexer, so the id must name a stored slave core. The
            // agent details are refreshed from local agents before the slave core builds the
            // request and returns the job id.
            var coreInfo = _remoteCoresStorage.AllSlaveCores[coreId];

            // Fills display name, host, cluster links, encryption key, safe-storage flag and
            // machine flags for each requested agent known locally. Unknown agents are sent as
            // given.
            PopulateReplicatedAgentsInfo(addAgentsRequest.RequestedAgents);

            return coreInfo.AddAgentsByRequest(addAgentsRequest);
        }

        /// <summary>
        /// Adds the agents by demand.
        /// </summary>
        /// <param name="coreId">The core unique identifier.</param>
        /// <param name="addAgentsDemand">The add agents demand.</param>
        /// <returns>Job's ID.</returns>
        // ReSharper disable once VirtualMemberNeverOverriden.Global
        public virtual Guid AddAgentsByDemand(Guid coreId, AddAgentsDemand addAgentsDemand)
        {
            // Demand counterpart of AddAgentsByRequest: the same lookup and enrichment, after
            // which the slave core starts the demand and returns its job id.
            var coreInfo = _remoteCoresStorage.AllSlaveCores[coreId];

            PopulateReplicatedAgentsInfo(addAgentsDemand.DemandedAgents);

            return coreInfo.AddAgentsByDemand(addAgentsDemand);
        }

        /// <summary>
        /// Demand counterpart of SendPairingRequest. It uses the descriptor's credentials for the
        /// remote calls, creates the slave core with false instead of true, and raises no event.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "I catch all exception here.")]
        public virtual Guid SendPairingDemand(RemoteCoreDescriptor descriptor, ReplicationPairingDemand pairingDemand)
        {
            _logger.Debug("Begin sending core demand to host '{0}'.", descriptor.Uri);

            Guid coreId;
            try
            {
                // The public verification runs with the descriptor's URI and credentials, so the
                // self-pairing and already-paired checks apply before the demand is sent.
                VerifyCorePairingAbilityByDemand(descriptor.Uri, descriptor.Credentials);

                ICoreReplicationClient coreClient = _coreReplicationClientFactory.Create(
                    descriptor.Uri,
                    descriptor.Credentials);

                // Stamps this core's identity and client certificate onto the demand. A demand
                // that already carries an id or a certificate is rejected.
                PopulateRemoteMasterCoreInfo(pairingDemand);

                RemoteCoreSummaryInfo remoteCoreSummaryInfo = coreClient.DemandPairing(pairingDemand);
                remoteCoreSummaryInfo.HostName = GetUniqueRemoteSlaveCoreName(remoteCoreSummaryInfo.HostName);
                
                // As with requests, the reply's host name was already made unique among slave
                // cores before this slave core is created and stored.
                IRemoteSlaveCore remoteSlaveCore = _remoteSlaveCoreFactory.Create(
                    descriptor.Uri,
                    CurrentConfiguration.CacheLifetime,
                    false);

                remoteSlaveCore.SetPairingDemand(descriptor.Uri, remoteCoreSummaryInfo);
                _remoteCoresStorage.AddSlaveCore(remoteSlaveCore);

                coreId = remoteSlaveCore.Id;
            }
            catch (Exception e)
            {
                _logger.ErrorException(e, "Failed to add remote slave core '{0}'.", descriptor.Uri);
                throw;
            }

            _logger.Debug("Finished sending core demand to host '{0}'.", descriptor.Uri);
            return coreId;
        }

        /// <summary>
        /// The handle pairing demand.
        /// </summary>
        /// <param name="pairingDemand">
        /// The pairing demand.
        /// </param>
        /// <returns>
        /// The summary info of this core.
        /// </returns>
        public RemoteCoreSummaryInfo HandlePairingDemand(ReplicationPairingDemand pairingDemand)
        {
            // Incoming side of a pairing demand. It mirrors HandlePairingRequest but also supports
            // ReplaceExistingCoreId, which merges a master core already stored here into the newly
            // paired one.
            _logger.Debug(
                "Begin replication demand for the remote master core '{0}' ({1}).",
                pairingDemand.RemoteCoreSummaryInfo.HostName,
                pairingDemand.RemoteCoreSummaryInfo.Id);

            VerifyCorePairingAbility(pairingDemand.RemoteCoreSummaryInfo);

            IRemoteMasterCore masterCore = _remoteCoresStorage.AllMasterCores
                .GetValueOrDefault(pairingDemand.RemoteCoreSummaryInfo.Id);

            X509Certificate2 clientCertificate = _certificateService.DeserializeCertificate(pairingDemand.ClientCertificate);

            if (masterCore == null)
            {
                _logger.Trace("Trying find existing core by clients' certificate thumbprint");
                var restoredCore = _remoteCoresStorage.AllMasterCores.FindByThumbprint(clientCertificate.Thumbprint);
                if (restoredCore != null && restoredCore.State == ReplicationPairingState.DeletedPermanently)
                {
                    _logger.Warn(
                        "Deleted core that is found by clients' certificate thumbprint ({0}) has id mismatch (saved core id: {1}, actual core id {2}). Will use actual core id. ",
                        clientCertificate.Thumbprint,
                        restoredCore.Id,
                        pairingDemand.RemoteCoreSummaryInfo.Id);

                    masterCore = restoredCore;
                }
            }

            if (masterCore != null)
            {
                if (masterCore.State == ReplicationPairingState.DeletedPermanently)
                {
                    DeleteMasterCore(masterCore, true, true);
                }
                else
                {
                    // For a core that is already paired, a replace id is allowed only if it names
                    // that same core. Otherwise the merge is refused, since this core already has
                    // an established pairing with another master.
                    if (pairingDemand.ReplaceExistingCoreId != Guid.Empty)
                    {
                        if (pairingDemand.ReplaceExistingCoreId != masterCore.Id)
                        {
                            throw new ReplicationException(
                                SafeFormatter.Format(
                                    ReplicationLocalization.Culture,
                                    ReplicationLocalization
                                        .CannotMergeRemoteCoreBecauseSlaveCoreHasEstablishedReplicationWithMasterCore,
                                    pairingDemand.RemoteCoreSummaryInfo.HostName,
                                    masterCore.DisplayName,
                                    pairingDemand.RemoteCoreSummaryInfo.HostName,
                                    _whiteLabelingService.WhiteLabelingInfo.CoreProductName));
                        }
                    }

                    // As for requests, the presented certificate's thumbprint must map back to the
                    // same master core, or the demand is rejected as a mismatch.
                    IRemoteMasterCore core = _remoteCoresStorage.AllMasterCores.FindByThumbprint(clientCertificate.Thumbprint);
                    if (core == null || core.Id != masterCore.Id)
                    {
                        throw new ReplicationException(ReplicationLocalization.CoreIdMismatchesClientCertificate);
                    }

                    masterCore.ReceivePairingDemand(pairingDemand);
                    _logger.Debug(
                        "Finished replication demand for the remote master core '{0}' ({1}).",
                        pairingDemand.RemoteCoreSummaryInfo.HostName,
                        pairingDemand.RemoteCoreSummaryInfo.Id);

                    return _thisCoreSummaryInfo;
                }
            }

            pairingDemand.RemoteCoreSummaryInfo.HostName =
                GetUniqueRemoteMasterCoreName(pairingDemand.RemoteCoreSummaryInfo.HostName);

            // On the new-core path, a thumbprint match is tolerated only when it is the very core
            // named for merging.
            masterCore = _remoteCoresStorage.AllMasterCores.FindByThumbprint(clientCertificate.Thumbprint);

            var coreToMerge = pairingDemand.ReplaceExistingCoreId == Guid.Empty ? 
                null : _remoteCoresStorage.AllMasterCores.GetValueOrDefault(pairingDemand.ReplaceExistingCoreId);
            // Example: the thumbprint belongs to core A and the replace id names A, so the demand
            // passes. If the replace id names B or is empty, a mismatch is thrown.
            if (masterCore != null && (coreToMerge == null || coreToMerge.Id != masterCore.Id))
            {
                throw new ReplicationException(ReplicationLocalization.CoreIdMismatchesClientCertificate);
            }

            // A non-empty replace id that names no stored master core is rejected before any
            // certificate is added or any core is created.
            if (pairingDemand.ReplaceExistingCoreId != Guid.Empty && coreToMerge == null)
            {
                throw new ReplicationException(
                            SafeFormatter.Format(
                                ReplicationLocalization.Culture,
                                ReplicationLocalization
                                    .TheMergeWithCoreIdIsNotValidRemoteMasterCoreOnThisMachineTemplate,
                                pairingDemand.ReplaceExistingCoreId));
            }

            // The certificate is added, and the new core created and stored, before the merge, so
            // agents have a target to move into.
            _certificateService.AddClientCertificateToServer(clientCertificate);

            IRemoteMasterCore newMasterCore = _remoteMasterCoreFactory.Create(clientCertificate.Thumbprint);

            newMasterCore.ReceivePairingDemand(pairingDemand);
            _remoteCoresStorage.AddMasterCore(newMasterCore);

            // The merged core's replicated agents are copied into the new core first. The old core
            // is then deleted permanently, which also removes the client certificate stored under
            // its thumbprint.
            if (pairingDemand.ReplaceExistingCoreId != Guid.Empty)
            {
                newMasterCore.AddReplicatedAgentsFromRemoteMasterCore(coreToMerge);
                DeleteMasterCore(coreToMerge, true, true);
            }
            
            _logger.Debug(
                "Finished replication demand for the remote master core '{0}' ({1}).",
                pairingDemand.RemoteCoreSummaryInfo.HostName,
                pairingDemand.RemoteCoreSummaryInfo.Id);

            return _thisCoreSummaryInfo;
        }

        /// <summary>
        /// The delete pairing.
        /// </summary>
        /// <param name="slaveCore">
        /// The slave core.
        /// </param>
        /// <param name="deleteRecoveryPoints">
        /// The delete recovery points.
        /// </param>
        public void DeletePairing(IRemoteSlaveCore slaveCore, bool deleteRecoveryPoints)
        {
            // Removes the pairing on the slave core first and only then deletes it locally, so the
            // slave core object is still whole while it handles DeletePairing.
            _logger.Debug(
                "Begin removing pairing for the slave core '{0}' ({1}).", slaveCore.DisplayName, slaveCore.Id);
            // The flag chooses whether the replicated recovery points go too; it is passed
            // straight to the slave core.
            slaveCore.DeletePairing(deleteRecoveryPoints);

            DeleteSlaveCore(slaveCore);
            _logger.Debug(
                "Finished removing pairing for the slave core '{0}' ({1}).", slaveCore.DisplayName, slaveCore.Id);
        }

        /// <summary>
        /// The initialize.
        /// </summary>
        public override void Initialize()
        {
            // Base initialization runs first, then the stored cores are rebuilt from the setting
            // if one exists. A missing setting leaves the storage empty rather than failing.
            base.Initialize();
            RemoteCoresConfiguration configuration;
            if (ConfigurationService.TryReadSingleSetting(RemoteCoresConfigurationName, out configuration))
            {
                AddMasterAndSlaveCoresFromConfiguration(configuration);
            }

            // The handlers are attached after the cores are loaded, so agent conversions and
            // deletions can find their master and slave cores in storage.
            _agentsServiceEventsProvider.AgentConverted += OnAgentConvertedEventHandler;
            _agentsServiceEventsProvider.AgentDeleting += OnAgentDeletingEventHandler;
        }

        /// <summary>
        /// The ignore pairing request.
        /// </summary>
        /// <param name="requestId">The pairing request ID.</param>
        public void IgnorePairingRequest(Guid requestId)
        {
            // The pending request is looked up among master cores waiting for pairing, by request
            // id rather than by core id.
            IRemoteMasterCore remoteMasterCore = _remoteCoresStorage.PendingPairingMasterCores.FindByRequestId(requestId);
            if (remoteMasterCore != null)
            {
                _logger.Debug(
                    "Begin ignoring pairing request '{0}' for the master core '{1}' ({2}) has been ignored.",
                    requestId, 
                    remoteMasterCore.DisplayName, 
                    remoteMasterCore.Id);

                // A core still in RemotePairingPending is removed entirely. A core in any other
                // state only has this request ignored and stays stored.
                if (remoteMasterCore.State == ReplicationPairingState.RemotePairingPending)
                {
                    // The name is read before deletion, because permanent deletion disposes the
                    // core that the event needs to describe.
                    var coreDisplayName = remoteMasterCore.DisplayName;
                    DeleteMasterCore(remoteMasterCore, true, true);

                    _eventGenerator.GenerateEvent<ReplicationRequestIgnoredByThisCoreEvent, RemoteMasterCoreEventDetailsInfo>(new RemoteMasterCoreEventDetailsInfo(coreDisplayName));
                }
                else
                {
                    remoteMasterCore.IgnorePairingRequest();
                }

                _logger.Debug(
                    "Pairing request '{0}' for the master core '{1}' ({2}) has been ignored.",
                    requestId, 
                    remoteMasterCore.DisplayName, 
                    remoteMasterCore.Id);
            }
            else
            {
                // An unknown request id throws with the request id in a localized message; the
                // debug log receives the same template with the id as its argument.
                var message = SafeFormatter.Format(
                    ReplicationLocalization.Culture,
                    ReplicationLocalization.RemoteMasterCoreIsNotFoundForRequest,
                    requestId);
                _logger.Debug(ReplicationLocalization.RemoteMasterCoreIsNotFoundForRequest, requestId);
                throw new Contracts.Replication.UnableToConnectToRemoteServerException(message);
            }
        }

        /// <summary>
        /// The respond to pairing request.
        /// </summary>
        /// <param name="requestId">
        /// The request id.
        /// </param>
        /// <param name="response">
        /// The response.
        /// </param>
        public void RespondToPairingRequest(Guid requestId, PendingReplicationPairingResponse response)
        {
            // The pending master core is found by request id. Approval adds checks and an optional
            // merge, and the response, approved or not, is then passed to the core.
            _logger.Debug("Begin respond to pairing request '{0}' from host '{1}'", requestId, response.HostName);

            IRemoteMasterCore remoteMasterCore = _remoteCoresStorage.PendingPairingMasterCores.FindByRequestId(requestId);

            // An unknown request id fails with an unable-to-connect exception carrying a localized
            // message with the id.
            if (remoteMasterCore == null)
            {
                throw new Contracts.Replication.UnableToConnectToRemoteServerException(
                    SafeFormatter.Format(
                        ReplicationLocalization.Culture,
                        ReplicationLocalization.PendingRequestWithIdWasNotFound,
                        requestId));
            }

            // Only an approval runs agent enrichment, the repository check and a merge; a
            // rejection goes straight to the core's response.
            if (response.Approved)
            {
                // The response's agents get display name, host and protection details copied from
                // the matching agents of the stored pending request.
                PopulateRespondingAgentsInfo(response, remoteMasterCore.GetPendingPairingRequest());

                // Approval is refused unless some ready repository is also reported as maintained
                // by the maintenance manager.
                VerifyRepositoryReady();

                // A non-empty replace id must name a stored master core, or the approval throws
                // before the core responds.
                if (response.ReplaceExistingCoreId != Guid.Empty)
                {
                    IRemoteMasterCore coreToMerge = _remoteCoresStorage.AllMasterCores.GetValueOrDefault(response.ReplaceExistingCoreId);
                    if (coreToMerge == null)
                    {
                        throw new ReplicationException(
                                    SafeFormatter.Format(
                                        ReplicationLocalization.Culture,
                                        ReplicationLocalization
                                            .TheMergeWithCoreIdIsNotValidRemoteMasterCoreOnThisMachineTemplate,
                                        response.ReplaceExistingCoreId));
                    }

                    // Merging a core into itself is skipped. Only a different core has its agents
                    // copied into the pending core and is then deleted permanently.
                    if (response.ReplaceExistingCoreId != remoteMasterCore.Id)
                    {
                        remoteMasterCore.AddReplicatedAgentsFromRemoteMasterCore(coreToMerge);
                        DeleteMasterCore(coreToMerge, true, true);
                    }
                }
            }

            // Runs for both approval and rejection, after any merge has finished.
            remoteMasterCore.RespondToPairingRequest(response);

            _logger.Debug("Finished respond to pairing request '{0}' from host '{1}'", requestId, response.HostName);
        }

        /// <summary>
        /// The add agent to replication queue.
        /// </summary>
        /// <param name="slaveAgent">
        /// The slave agent.
        /// </param>
        /// <param name="isForced">
        /// Is forced or not.
        /// </param>
        /// <param name="forcedVolumeImageIds">
        /// The forced volume image ids.
        /// </param>
        public void AddAgentToReplicationQueue(IRemoteReplicatedSlaveAgent slaveAgent, bool isForced, bool forceFixOrphans, IEnumerable<string> forcedVolumeImageIds)
        {
            // Raises ReplicateAgent with a null sender. With no subscribers, nothing is queued
            // here.
            ReplicateAgent?.Invoke(null, new RemoteAgentReplicationEventArgs(slaveAgent, isForced, forceFixOrphans, forcedVolumeImageIds));
        }

        /// <summary>
        /// Sets the agent replication pause configuration.
        /// </summary>
        /// <param name="slaveCoreId">The slave core unique identifier.</param>
        /// <param name="agentId">The agent unique identifier.</param>
        /// <param name="pauseConfiguration">The pause configuration.</param>
        /// <exception cref="WebFaultException{HttpStatusCode.NotFound}">Error if corresponding agent has not been found.</exception>
        // ReSharper disable once VirtualMemberNeverOverriden.Global
        public virtual void SetAgentReplicationPauseConfiguration(
            Guid slaveCoreId,
            Guid agentId,
            ReplicationPauseConfiguration pauseConfiguration)
        {
            IRemoteSlaveCore slaveCore;
            // Unknown slave core id gives HTTP 404, and an agent missing from that core gives HTTP
            // 403. A paused flag pauses, optionally cancelling running jobs, while a false flag
            // resumes.
            if (!_remoteCoresStorage.AllSlaveCores.TryGetValue(slaveCoreId, out slaveCore))
            {
                throw new WebFaultException(HttpStatusCode.NotFound);
            }

            var agent = slaveCore.FindReplicatedAgentById(agentId);
            if (agent == null)
            {
                _logger.Error(
                    "Agent with id '{0}' is not found for core '{1}'; request denied",
                    agentId,
                    slaveCore.DisplayName);

                throw new WebFaultException(HttpStatusCode.Forbidden);
            }

            if (pauseConfiguration.IsPaused)
            {
                agent.PauseReplication(pauseConfiguration.CancelRunningReplicationJobs);
            }
            else
            {
                agent.ResumeReplication();
            }
        }

        /// <summary>
        /// Sets the agent replication pause configuration.
        /// </summary>
        /// <param name="masterCoreId">The master core unique identifier.</param>
        /// <param name="agentId">The agent unique identifier.</param>
        /// <param name="pauseConfiguration">The pause configuration.</param>
        /// <exception cref="WebFaultException{HttpStatusCode.NotFound}">Error if corresponding agent has not been found.</exception>
        // ReSharper disable once VirtualMemberNeverOverriden.Global
        public virtual void SetAgentReplicationPauseConfigurationForMasterCores(
            Guid masterCoreId,
            Guid agentId,
            ReplicationPauseConfiguration pauseConfiguration)
        {
            IRemoteMasterCore masterCore;
            // Same flow as the slave variant, applied to agents this core receives from the given
            // master core.
            if (!_remoteCoresStorage.AllMasterCores.TryGetValue(masterCoreId, out masterCore))
            {
                throw new WebFaultException(HttpStatusCode.NotFound);
            }

            var agent = masterCore.FindReplicatedAgentById(agentId);
            if (agent == null)
            {
                _logger.Error(
                    "Agent with id '{0}' doesn't find for core '{1}'; request denied",
                    agentId,
                    masterCore.DisplayName);

                throw new WebFaultException(HttpStatusCode.Forbidden);
            }

            if (pauseConfiguration.IsPaused)
            {
                agent.PauseReplication(pauseConfiguration.CancelRunningReplicationJobs);
            }
            else
            {
                agent.ResumeReplication();
            }
        }

        /// <summary>
        /// Forces the replication.
        /// </summary>
        /// <param name="forceReplicationRequest">The force replication request.</param>
        /// <exception cref="WebFaultException{HttpStatusCode.NotFound}">Error if corresponding core has not been found.</exception>
        /// <exception cref="WebFaultException{HttpStatusCode.Forbidden}">Error if corresponding agent has not been found.</exception>
        // ReSharper disable once VirtualMemberNeverOverriden.Global
        public virtual void ForceReplication(ForceReplicationRequest forceReplicationRequest)
        {
            // An empty core id means replicate each listed agent to every slave core that
            // replicates it. Otherwise only the named slave core is used.
            if (forceReplicationRequest.CoreId == Guid.Empty)
            {
                foreach (var agentId in forceReplicationRequest.Agents)
                {
                    // Collects the replicated copies of this agent across all slave cores; an
                    // agent replicated to two slave cores yields two jobs.
                    var replicatedAgents = _remoteCoresStorage.AllSlaveCores.GetAllReplicatedAgents(agentId);
                    
                    foreach (var replicatedAgent in replicatedAgents)
                    {
                        // Each copy is checked as a forced run before its job is queued. A failing
                        // check throws and stops the loop, leaving jobs already queued in place.
                        replicatedAgent.VerifyReplicationAvailability(true, forceReplicationRequest.ForceFixOrphans, forceReplicationRequest.ForcedVolumeImageIds);

                        // Each job covers one agent for one slave core. Stream and speed limits
                        // come from the current service configuration, read once for each field.
                        var replicationJobRequest = new ReplicationJobRequest
                        {
                            AgentIds = { replicatedAgent.Id },
                            RemoteSlaveCoreId = replicatedAgent.RemoteSlaveCore.Id,
                            MaxParallelStreams = this.ReadConfiguration().MaxParallelStreams,
                            MaxTransferSpeed = this.ReadConfiguration().MaxTransferSpeed,
                            ForceFixOrphans = forceReplicationRequest.ForceFixOrphans,
                            Force = true,
                            ForcedVolumeImageIds = forceReplicationRequest.ForcedVolumeImageIds
                        };

                        _backgroundJobService.PushJobToStart(replicationJobRequest);
                    }
                }
            }
            else
            {
                IRemoteSlaveCore slaveCore;
                // With an explicit core id, an unknown slave core gives HTTP 404 before any job is
                // queued.
                if (!_remoteCoresStorage.AllSlaveCores.TryGetValue(forceReplicationRequest.CoreId, out slaveCore))
                {
                    throw new WebFaultException(HttpStatusCode.NotFound);
                }

                foreach (var agentId in forceReplicationRequest.Agents)
                {
                    var replicatedAgent = slaveCore.FindReplicatedAgentById(agentId);
                    // An unknown agent gives HTTP 403 during the loop. Jobs queued for agents
                    // earlier in the list remain queued.
                    if (replicatedAgent == null)
                    {
                        _logger.Error(
                            "Agent with id '{0}' is not found for core '{1}'; request denied",
                            agentId,
                            slaveCore.DisplayName);
                        throw new WebFaultException(HttpStatusCode.Forbidden);
                    }

                    replicatedAgent.VerifyReplicationAvailability(true, forceReplicationRequest.ForceFixOrphans, forceReplicationRequest.ForcedVolumeImageIds);

                    var replicationJobRequest = new ReplicationJobRequest
                    {
                        AgentIds = { agentId },
                        RemoteSlaveCoreId = forceReplicationRequest.CoreId,
                        MaxParallelStreams = this.ReadConfiguration().MaxParallelStreams,
                        MaxTransferSpeed = this.ReadConfiguration().MaxTransferSpeed,
                        ForceFixOrphans = forceReplicationRequest.ForceFixOrphans,
                        Force = true,
                        ForcedVolumeImageIds = forceReplicationRequest.ForcedVolumeImageIds
                    };

                    _backgroundJobService.PushJobToStart(replicationJobRequest);
                }
            }
        }

        /// <summary>
        /// The is running agents replication.
        /// </summary>
        /// <param name="coreId"></param>
        /// <param name="agentId"></param>
        /// <returns></returns>
        public bool IsRunningIncomingReplication(Guid coreId, Guid agentId)
        {
            // Takes the master core by indexer and asks its replicated copy of the agent whether
            // incoming replication is running.
            var masterCore = _remoteCoresStorage.AllMasterCores[coreId];

            var agent = masterCore.FindReplicatedAgentById(agentId);

            return agent.IsRunningReplication;
        }

        /// <summary>
        /// The get unique remote slave core name.
        /// </summary>
        /// <param name="coreDisplayName">
        /// The core display name.
        /// </param>
        /// <returns>
        /// The System.String.
        /// </returns>
        public string GetUniqueRemoteSlaveCoreName(string coreDisplayName)
        {
            // The counter is appended to the original name, not to the previous try. With "Core"
            // and "Core1" taken, the tries are "Core1" and then "Core2", which is returned.
            string uniqueCoreName = coreDisplayName;
            var counter = 1;
            while (_remoteCoresStorage.AllSlaveCores.FindByName(uniqueCoreName) != null)
            {
                uniqueCoreName = string.Format(CultureInfo.InvariantCulture, "{0}{1}", coreDisplayName, counter++);
            }

            return uniqueCoreName;
        }

        /// <summary>
        /// The write configuration.
        /// </summary>
        public void WriteConfiguration()
        {
            // Builds a fresh snapshot of every master and slave core configuration from storage
            // and overwrites the single "RemoteCores" setting.
            RemoteCoresConfiguration backupConfiguration = GetCurrentConfiguration();
            ConfigurationService.WriteSingleSetting(RemoteCoresConfigurationName, backupConfiguration);
        }

        /// <summary>
        /// The delete slave core.
        /// </summary>
        /// <param name="slaveCore">
        /// The slave core.
        /// </param>
        public void DeleteSlaveCore(IRemoteSlaveCore slaveCore)
        {
            // A null core is a no-op. Otherwise outstanding seed drives are abandoned, the core is
            // removed from storage, deleted, disposed, and the configuration is rewritten.
            if (slaveCore == null)
            {
                return;
            }

            _logger.Debug("Begin remove remote slave core '{0}' ({1}).", slaveCore.DisplayName, slaveCore.Id);
            // Seed drives are abandoned while the core's id is still registered. The configuration
            // is written last, so the snapshot no longer contains this core.
            _seedDriveService.AbandonOutstandingSeedDrivesForSlaveCore(slaveCore.Id);
            _remoteCoresStorage.RemoveSlaveCore(slaveCore.Id);
            slaveCore.Delete();
            slaveCore.Dispose();
            WriteConfiguration();
            _logger.Debug("Remote slave core '{0}' ({1}) has been removed.", slaveCore.DisplayName, slaveCore.Id);
        }

        /// <summary>
        /// The delete master core.
        /// </summary>
        /// <param name="masterCore">
        /// The master core.
        /// </param>
        /// <param name="deleteRecoveryPoints">
        /// The delete recovery points.
        /// </param>
        /// <param name="deletePermanently">
        /// The delete permanently.
        /// </param>
        public void DeleteMasterCore(
            IRemoteMasterCore masterCore, 
            bool deleteRecoveryPoints, 
            bool deletePermanently)
        {
            // A null core is a no-op. The core is always told to delete; only permanent deletion
            // also removes it from storage, drops its client certificate and disposes it.
            if (masterCore == null)
            {
                return;
            }

            _logger.Debug("Begin remove remote master core '{0}' ({1}).", masterCore.DisplayName, masterCore.Id);

            // The recovery-points flag is passed through to the core's own delete, whether or not
            // the deletion is permanent.
            masterCore.Delete(deleteRecoveryPoints);

            // Without permanent deletion the core stays in storage, so the snapshot written below
            // still includes it with whatever state Delete left.
            if (deletePermanently)
            {
                _remoteCoresStorage.RemoveMasterCore(masterCore.Id);
                RemoveClientCertificateFromServer(masterCore.ClientCertificateThumbprint);
                masterCore.Dispose();
            }

            // Written in both cases, so the persisted setting matches storage after either kind of
            // deletion.
            WriteConfiguration();
            _logger.Debug("Remote master core '{0}' ({1}) has been removed.", masterCore.DisplayName, masterCore.Id);
        }

        /// <summary>
        /// The verify core pairing ability.
        /// </summary>
        /// <param name="coreInfo">The core info.</param>
        public RemoteCoreSummaryInfo VerifyCorePairingAbility(RemoteCoreSummaryInfo coreInfo)
        {
            // Runs on the slave side: the incoming core is treated as the master and this core as
            // the slave, and this core's summary is returned.
            VerifyMasterCoreReplicationAbility(coreInfo);
            return _thisCoreSummaryInfo;
        }

        /// <summary>
        /// Saves the configuration.
        /// </summary>
        /// <param name="servicesConfigurationBackupContainer">The services configuration backup container.</param>
        public override void SaveConfiguration(
            IServicesConfigurationBackupContainer servicesConfigurationBackupContainer)
        {
            // Besides the base data, the backup holds the remote-cores snapshot and, for each
            // known agent, its replication settings keyed by the agent id string.
            base.SaveConfiguration(servicesConfigurationBackupContainer);

            RemoteCoresConfiguration backupConfiguration = GetCurrentConfiguration();

            servicesConfigurationBackupContainer.WriteObject(backupConfiguration, RemoteCoresConfigurationName);

            foreach (var agent in _agentsProvider.AllKnownAgents.Values)
            {
                var agentSettings = agent.Configuration.ReplicationSettings.Get();
                servicesConfigurationBackupContainer.WriteObject(agentSettings, agent.Id.ToString());

                // Agents of slave-core type also store their cached metadata and summary metadata
                // under a separate name derived from the agent id.
                var slaveAgent = agent as ISlaveCoreAgent;
                if (slaveAgent != null)
                {
                    RemoteReplicatedAgentData agentData = new RemoteReplicatedAgentData
                                                              {
                                                                  AgentMetadata = agent.GetCachedMetadata(false),
                                                                  AgentSummaryMetadata = agent.GetCachedSummaryMetadata()
                                                              };

                    servicesConfigurationBackupContainer.WriteObject(
                        agentData, 
                        RemoteReplicatedAgentData.GetBackupSettingName(agent.Id.ToString()));
                }
            }
        }

        /// <summary>
        /// Restores the configuration.
        /// </summary>
        /// <param name="servicesConfigurationBackupContainer">The services configuration backup container.</param>
        /// <remarks>There is no strict logic of agents configuration writing in case of corrupted file (corrupted data could be saved in agent configuration).</remarks>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification="We don't want Core to fail because of agentData writing problems")]
        public override void RestoreConfiguration(
            IServicesConfigurationBackupContainer servicesConfigurationBackupContainer)
        {
            // Storage and the stored setting are cleared first, so cores from before the restore
            // do not survive alongside the restored ones.
            _remoteCoresStorage.Clear();
            ConfigurationService.DeleteSingleSetting(RemoteCoresConfigurationName);

            base.RestoreConfiguration(servicesConfigurationBackupContainer);

            var remoteCoreConfiguration =
                servicesConfigurationBackupContainer.ReadObject<RemoteCoresConfiguration>(RemoteCoresConfigurationName);

            // The backed-up snapshot becomes the stored setting before agent data is restored; the
            // cores themselves are rebuilt at the very end.
            ConfigurationService.WriteSingleSetting(RemoteCoresConfigurationName, remoteCoreConfiguration);

            IEnumerable<string> agentSettingsNames = servicesConfigurationBackupContainer.GetDataEntries();

            foreach (var agentSettingName in agentSettingsNames)
            {
                Guid agentId;
                // Only entries named by a Guid are agent settings; other entries, such as
                // "RemoteCores", are skipped.
                if (!Guid.TryParse(agentSettingName, out agentId))
                {
                    continue;
                }

                // The settings are read before the agent lookup, so an unreadable entry throws
                // even for an agent that is no longer known.
                var agentSettings = servicesConfigurationBackupContainer.ReadObject<AgentReplicationSettings>(agentSettingName);

                IAgent agent;
                // Settings for agents this core no longer knows are dropped without error.
                if (!_agentsProvider.AllKnownAgents.TryGetValue(agentId, out agent))
                {
                    continue;
                }

                var slaveAgent = agent as ISlaveCoreAgent;
                if (slaveAgent != null)
                {
                    RemoteReplicatedAgentData agentData;
                    try
                    {
                        agentData =
                            servicesConfigurationBackupContainer.ReadObject<RemoteReplicatedAgentData>(
                                RemoteReplicatedAgentData.GetBackupSettingName(agentSettingName));

                        // A failure while reading or writing this agent's replicated data is
                        // caught and ignored, so the loop still applies the agent's replication
                        // settings below.
                        slaveAgent.WriteReplicatedAgentData(agentData);
                    }
                    catch (Exception)
                    {
                    }
                }

                agent.Configuration.ReplicationSettings.Set(agentSettings);
            }

            // Storage is rebuilt from the restored snapshot, using the same path as Initialize.
            AddMasterAndSlaveCoresFromConfiguration(remoteCoreConfiguration);
        }

        /// <summary>
        /// The verify add agents demand.
        /// </summary>
        /// <param name="coreReplicationClient">
        /// The core replication client.
        /// </param>
        /// <param name="addAgentsDemand">
        /// The add agents demand.
        /// </param>
        public void VerifyAddAgentsByDemand(ICoreReplicationClient coreReplicationClient, AddAgentsDemand addAgentsDemand)
        {
            // Stamps this core's id as the master id and fills in the agent details before the
            // remote core is asked to verify the demand.
            addAgentsDemand.MasterCoreId = _thisCoreSummaryInfo.Id;
            PopulateReplicatedAgentsInfo(addAgentsDemand.DemandedAgents);
            coreReplicationClient.VerifyAddAgentsByDemand(addAgentsDemand);
        }

        /// <summary>
        /// The verify add agents request.
        /// </summary>
        /// <param name="coreReplicationClient">
        /// The core replication client.
        /// </param>
        /// <param name="addAgentsRequest">
        /// The add agents request.
        /// </param>
        public void VerifyAddAgentsByRequest(ICoreReplicationClient coreReplicationClient, AddAgentsRequest addAgentsRequest)
        {
            // Request counterpart: the same stamping and enrichment, then the remote core is asked
            // to verify through the given client.
            addAgentsRequest.MasterCoreId = _thisCoreSummaryInfo.Id;
            PopulateReplicatedAgentsInfo(addAgentsRequest.RequestedAgents);
            coreReplicationClient.VerifyAddAgentsByRequest(addAgentsRequest);
        }

        /// <summary>
        /// The verify add agents demand.
        /// </summary>
        /// <param name="addAgentsDemand">
        /// The add agents demand.
        /// </param>
        // ReSharper disable once VirtualMemberNeverOverriden.Global
        public virtual void HandleVerifyAddAgentsByDemand(AddAgentsDemand addAgentsDemand)
        {
            // For a demand, agents must not already be present, their O3E repositories need enough
            // free space, and some ready repository must be maintained.
            IEnumerable<Guid> agentsId = addAgentsDemand.DemandedAgents.Select(x => x.AgentInfo.Id);

            VerifyAgentsAlreadyPresentedOnSlave(agentsId, addAgentsDemand.MasterCoreId);
            VerifyRepositoryHasEnoughSpace(addAgentsDemand);
            VerifyRepositoryReady();
        }

        /// <summary>
        /// The verify add agents request.
        /// </summary>
        /// <param name="addAgentsRequest">
        /// The add agents request.
        /// </param>
        public void HandleVerifyAddAgentsByRequest(AddAgentsRequest addAgentsRequest)
        {
            // A request is only checked for agents already present; space and repository readiness
            // are not checked here.
            IEnumerable<Guid> agentsId = addAgentsRequest.RequestedAgents.Select(x => x.AgentInfo.Id);

            VerifyAgentsAlreadyPresentedOnSlave(agentsId, addAgentsRequest.MasterCoreId);
        }

        /// <summary>
        /// The get agent repository relationships.
        /// </summary>
        /// <param name="hostUri">
        /// The host uri.
        /// </param>
        /// <returns>
        /// The Replay.Core.Contracts.Replication.AgentRepositoryRelationshipCollection.
        /// </returns>
        public AgentRepositoryRelationshipCollection GetAgentRepositoryRelationships(Uri hostUri)
        {
            // Sends this core's summary with a URI-only client, matching the request style of
            // pairing.
            ICoreReplicationClient coreClient = _coreReplicationClientFactory.Create(hostUri);
            return coreClient.GetAgentRepositoryRelationships(GetCoreSummaryInfo());
        }

        /// <summary>
        /// The get agent repository relationships.
        /// </summary>
        /// <param name="descriptor">
        /// The descriptor.
        /// </param>
        /// <returns>
        /// The Replay.Core.Contracts.Replication.AgentRepositoryRelationshipCollection.
        /// </returns>
        public AgentRepositoryRelationshipCollection GetAgentRepositoryRelationships(RemoteCoreDescriptor descriptor)
        {
            // The descriptor variant uses credentials and the by-demand remote call.
            ICoreReplicationClient coreClient = _coreReplicationClientFactory.Create(
                descriptor.Uri,
                descriptor.Credentials);
            return coreClient.GetAgentRepositoryRelationshipsByDemand(GetCoreSummaryInfo());
        }

        /// <summary>
        /// The verify master core replication ability.
        /// </summary>
        /// <param name="masterCoreInfo">
        /// The master core info.
        /// </param>
        public void VerifyMasterCoreReplicationAbility(RemoteCoreSummaryInfo masterCoreInfo)
        {
            // This core acts as the slave here, so the incoming version is the master version and
            // this core's version is the slave version.
            VerifyCoreId(masterCoreInfo.Id);
            VerifyCoreVersion(masterCoreInfo.Id, masterCoreInfo.Version, _thisCoreSummaryInfo.Version);
        }

        /// <summary>
        /// The verify slave core replication ability.
        /// </summary>
        /// <param name="slaveCoreInfo">
        /// The slave core info.
        /// </param>
        public void VerifySlaveCoreReplicationAbility(RemoteCoreSummaryInfo slaveCoreInfo)
        {
            // The roles are reversed: this core is the master and the given core the slave.
            VerifyCoreId(slaveCoreInfo.Id);
            VerifyCoreVersion(slaveCoreInfo.Id, _thisCoreSummaryInfo.Version, slaveCoreInfo.Version);
        }

        /// <summary>
        /// The get remote core summary info without pairing.
        /// </summary>
        /// <param name="descriptor">
        /// The remote core descriptor.
        /// </param>
        /// <returns>
        /// The Replay.Core.Contracts.Replication.RemoteCoreSummaryInfo.
        /// </returns>
        public RemoteCoreSummaryInfo GetRemoteCoreSummaryInfoWithoutPairing(RemoteCoreDescriptor descriptor)
        {
            // Fetches the remote core's summary directly, without any of the pairing checks.
            ICoreReplicationClient coreClient = _coreReplicationClientFactory.Create(
                descriptor.Uri,
                descriptor.Credentials);

            return coreClient.GetCoreSummaryInfo();
        }

        /// <summary>
        /// The get core info.
        /// </summary>
        /// <returns>
        /// The Replay.Core.Contracts.Replication.RemoteCoreSummaryInfo.
        /// </returns>
        public RemoteCoreSummaryInfo GetCoreSummaryInfo()
        {
            // Returns the instance built in the constructor, not a copy, so a change made by the
            // caller would alter this core's reported identity.
            return _thisCoreSummaryInfo;
        }

        #endregion

        #region Methods

        /// <summary>
        /// The add master core.
        /// </summary>
        /// <param name="masterCore">
        /// The master core.
        /// </param>
        protected virtual void AddMasterCore(IRemoteMasterCore masterCore)
        {
            // A protected hook for derived classes; it adds straight to storage with no duplicate
            // check.
            _remoteCoresStorage.AddMasterCore(masterCore);
        }

        /// <summary>
        /// The add slave core.
        /// </summary>
        /// <param name="slaveCore">
        /// The slave core.
        /// </param>
        protected virtual void AddSlaveCore(IRemoteSlaveCore slaveCore)
        {
            _remoteCoresStorage.AddSlaveCore(slaveCore);
        }

        /// <summary>
        /// The dispose in safe.
        /// </summary>
        /// <param name="disposing">
        /// The disposing.
        /// </param>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // The storage is disposed only on an explicit dispose, before the base class
                // releases its own resources.
                _remoteCoresStorage.Dispose();
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// Applies the configuration.
        /// </summary>
        /// <param name="oldConfiguration">The old configuration.</param>
        /// <param name="newConfiguration">The new configuration.</param>
        protected override void ApplyConfiguration(
            ReplicationServiceConfiguration oldConfiguration,
            ReplicationServiceConfiguration newConfiguration)
        {
        }

        /// <summary>
        /// Selects the configurator.
        /// </summary>
        /// <param name="agentConfigurationController">The agent configuration controller.</param>
        /// <returns>Returns Agent Replication Settings.</returns>
        protected override IConfigurator<AgentReplicationSettings> SelectConfigurator(
            IAgentConfigurationController agentConfigurationController)
        {
            // Points the base class at each agent's replication settings, so its generic
            // configuration handling works on AgentReplicationSettings.
            return agentConfigurationController.ReplicationSettings;
        }

        /// <summary>
        /// The add master and slave cores from configuration.
        /// </summary>
        /// <param name="remoteCoresConfiguration">
        /// The remote cores configuration.
        /// </param>
        protected virtual void AddMasterAndSlaveCoresFromConfiguration(RemoteCoresConfiguration remoteCoresConfiguration)
        {
            // The factories run lazily, while each sequence is enumerated. Masters are added
            // without a duplicate check.
            var masters = remoteCoresConfiguration.Masters.Select(
                masterItem => _remoteMasterCoreFactory.Create(masterItem.Value));
            foreach (var master in masters)
            {
                _remoteCoresStorage.AddMasterCore(master);
            }

            var slaves = remoteCoresConfiguration.Slaves.Select(
                slaveItem => _remoteSlaveCoreFactory.Create(slaveItem.Value));
            foreach (var slave in slaves)
            {
                // A slave core whose id is already stored is logged and skipped, so the first
                // entry with a given id wins.
                if (_remoteCoresStorage.AllSlaveCores.ContainsKey(slave.Id))
                {
                    _logger.Warn("Slave core '{0}' ({1}) is duplicated!", slave.DisplayName, slave.Id);
                }
                else
                {
                    _remoteCoresStorage.AddSlaveCore(slave);
                }
            }
        }

        /// <summary>
        /// Populate responding agents info.
        /// </summary>
        /// <param name="response">The response.</param>
        /// <param name="request">The request.</param>
        protected virtual void PopulateRespondingAgentsInfo(
            PendingReplicationPairingResponse response,
            PendingReplicationPairingRequest request)
        {
            // Each response agent is matched to the request agent with the same id. Response
            // agents with no match keep the values they already have.
            foreach (var responseAgent in response.PendingAgents.Agents)
            {
                var requestAgent = request.AgentsRequest.RequestedAgents.FirstOrDefault(x =>
                    x.AgentInfo.Id == responseAgent.AgentInfo.Id);
                
                if (requestAgent != null)
                {
                    responseAgent.AgentInfo.DisplayName = requestAgent.AgentInfo.DisplayName;
                    responseAgent.AgentInfo.HostName = requestAgent.AgentInfo.HostName;
                    responseAgent.AgentInfo.HostUri = requestAgent.AgentInfo.HostUri;
                    responseAgent.IsCluster = requestAgent.IsCluster;
                    responseAgent.ParentClusterId = requestAgent.ParentClusterId;
                    responseAgent.ParentAgentId = requestAgent.ParentAgentId;
                    responseAgent.EncryptionKeyId = requestAgent.EncryptionKeyId;
                    responseAgent.EnableSafeDataStoring = requestAgent.EnableSafeDataStoring;
                }
            }
        }

        #endregion

        #region Methods

        /// <summary>
        /// The get current configuration.
        /// </summary>
        /// <returns>
        /// The Replay.Core.Contracts.Replication.RemoteCoresConfiguration.
        /// </returns>
        private RemoteCoresConfiguration GetCurrentConfiguration()
        {
            // The storage keys become the configuration keys, so restoring the snapshot keeps the
            // same ids.
            var configuration = new RemoteCoresConfiguration();
            foreach (var master in _remoteCoresStorage.AllMasterCores)
            {
                configuration.Masters.Add(master.Key, master.Value.RemoteMasterCoreConfiguration);
            }

            foreach (var slave in _remoteCoresStorage.AllSlaveCores)
            {
                configuration.Slaves.Add(slave.Key, slave.Value.RemoteSlaveCoreConfiguration);
            }

            return configuration;
        }

        /// <summary>
        /// Gets the unique remote master core name.
        /// </summary>
        /// <param name="coreDisplayName">The core display name.</param>
        /// <returns>Name.</returns>
        private string GetUniqueRemoteMasterCoreName(string coreDisplayName)
        {
            // Same suffix scheme as the slave-core version, checked against master-core names:
            // "Core" with "Core" taken becomes "Core1".
            string uniqueCoreName = coreDisplayName;
            var counter = 1;
            while (_remoteCoresStorage.AllMasterCores.FindByName(uniqueCoreName) != null)
            {
                uniqueCoreName = string.Format(CultureInfo.InvariantCulture, "{0}{1}", coreDisplayName, counter++);
            }

            return uniqueCoreName;
        }

        /// <summary>
        /// Removes the client certificate from server.
        /// </summary>
        /// <param name="clientCertificateThumbprint">The client certificate thumbprint.</param>
        private void RemoveClientCertificateFromServer(string clientCertificateThumbprint)
        {
            // A null or empty thumbprint means there is no certificate to remove.
            if (!string.IsNullOrEmpty(clientCertificateThumbprint))
            {
                _logger.Debug(
                    "Removing core client certificate '{0}' from certificate store",
                    clientCertificateThumbprint);

                _certificateService.RemoveCertificateByThumbprint(clientCertificateThumbprint);
            }
        }

        /// <summary>
        /// Prepares an outgoing request or demand with this core's identity. Caller-supplied core
        /// info may set only the host name; a null info is created.
        /// </summary>
        private void PopulateRemoteMasterCoreInfo(ReplicationPairing pairing)
        {
            if (pairing.RemoteCoreSummaryInfo != null)
            {
                // A preset id or client certificate is rejected, since both are always overwritten
                // with this core's own values below.
                if (pairing.RemoteCoreSummaryInfo.Id != Guid.Empty)
                {
                    throw new ReplicationException(ReplicationLocalization.ReplicationpairingdemandPropertyIdMustBeEmpty);
                }

                if (!string.IsNullOrEmpty(pairing.ClientCertificate))
                {
                    throw new ReplicationException(ReplicationLocalization.ReplicationpairingdemandPropertyClientcertificateMustBeNullOrEmpty);
                }
            }
            else
            {
                pairing.RemoteCoreSummaryInfo = new RemoteCoreSummaryInfo();
            }

            // An empty host name falls back to this core's display name, captured at construction.
            if (string.IsNullOrEmpty(pairing.RemoteCoreSummaryInfo.HostName))
            {
                pairing.RemoteCoreSummaryInfo.HostName = _thisCoreSummaryInfo.HostName;
            }

            // The client certificate, id, replication-only flag and version always come from this
            // core.
            pairing.ClientCertificate = _certificateService.SerializeCertificate(_certificateService.GetClientCertificate());
            pairing.RemoteCoreSummaryInfo.Id = _thisCoreSummaryInfo.Id;
            pairing.RemoteCoreSummaryInfo.IsReplicationOnlyRepositorySupported =
                _thisCoreSummaryInfo.IsReplicationOnlyRepositorySupported;
            pairing.RemoteCoreSummaryInfo.Version = _thisCoreSummaryInfo.Version;
        }

        /// <summary>
        /// The verify existing pairing for slave.
        /// </summary>
        /// <param name="coreId">
        /// The core id.
        /// </param>
        /// <exception cref="AlreadyPairedException">
        /// Throws if such pairing already exists.
        /// </exception>
        private void VerifyExistingPairingForSlave(Guid coreId)
        {
            // Throws AlreadyPairedException with the existing core's display name if a slave core
            // is already stored under this id.
            IRemoteSlaveCore existingSlaveCore = _remoteCoresStorage.AllSlaveCores.GetValueOrDefault(coreId);
            if (existingSlaveCore != null)
            {
                _logger.Error("The remote slave core '{0}' is already paired.", coreId);
                throw new AlreadyPairedException(
                    SafeFormatter.Format(
                        ReplicationLocalization.Culture,
                        ReplicationLocalization.CoreAlreadyPaired,
                        existingSlaveCore.DisplayName));
            }
        }

        /// <summary>
        /// The verify core id.
        /// </summary>
        /// <param name="coreId">
        /// The core id.
        /// </param>
        /// <exception cref="ReplicationToSelfNotSupportedException">
        /// Throws if core attempts to replicate to itself.
        /// </exception>
        private void VerifyCoreId(Guid coreId)
        {
            // Pairing with a core that reports this core's own id is refused as replication to
            // itself.
            if (coreId == _thisCoreSummaryInfo.Id)
            {
                _logger.Debug(
                    "Failed to accept pairing request from core with same id '{0}'.",
                    _thisCoreSummaryInfo.Id);
                throw new ReplicationToSelfNotSupportedException(ReplicationLocalization.ReplicationToSelfDenied);
            }
        }
        
        /// <summary>
        /// The verify repository has enough space.
        /// </summary>
        private void VerifyRepositoryHasEnoughSpace(AddAgentsDemand demand)
        {
            // Distinct repository ids are resolved. Unknown ids are dropped, and only O3E-type
            // repositories are kept for the space check; others are not checked here.
            var repositoriesForCheck = demand.DemandedAgents
                           .Select(x => x.RepositoryId)
                           .Distinct()
                           .Select(x =>
                               _repositoriesProvider.AllRepositories.ContainsKey(x)
                               ? _repositoriesProvider.AllRepositories[x]
                               : null)
                           .Where(x => x != null)
                           .Select(x => x as IRepository)
                           .Where(x => x.RepositoryType == RepositoryType.O3E).Cast<IO3ERepository>();

            // Example: capacity 100000000 and used 60000000 leave 40000000, which is not above
            // 52428800, so the repository is listed as short of space.
            var notEnoughSpace = repositoriesForCheck.Where(x => !IsO3ERepositoryHasEnoughSpace(x)).ToList();

            if (notEnoughSpace.Any())
            {
                _logger.Debug(
                           "Some of selected repositories have not enough free space to setup replication. " + 
                           "They are: {0}. " +
                           "Please select different repository.",
                           string.Join(",", notEnoughSpace.Select(x => x.Name)));

                throw new ReplicationException(Replay.Localization.Base.Contracts.SafeFormatter.Format(
                                                ReplicationLocalization.Culture,
                                                ReplicationLocalization.O3ENoSpaceError,
                                                string.Join(",", notEnoughSpace.Select(x => x.Name))));
            }
        }

        /// <summary>
        /// The verify repository ready.
        /// </summary>
        private void VerifyRepositoryReady()
        {
            // Takes all repositories with status Ready; the check below needs at least one of them
            // that the maintenance manager reports as maintained.
            var activeRepositories =
                this._repositoriesProvider.AllRepositories.Values
                .Where(r => r.Status == RepositoryStatus.Ready)
                .ToList();

            // No repositories at all, or none both ready and maintained, throws with the
            // white-labeled product name.
            if (!activeRepositories.Any(x => _repositoriesMaintenanceManager.IsRepositoryMaintained(x.Id)))
            {
                _logger.Debug("There are no ready repositories for this Core. At least one repository must be ready for use before replication could start.");
                throw new ReplicationException(
                    Replay.Localization.Base.Contracts.SafeFormatter.Format(
                        ReplicationLocalization.Culture,
                        ReplicationLocalization.NoRepositoriesMountedOnThisCore,
                        this._whiteLabelingService.WhiteLabelingInfo.CoreProductName));
            }
        }

        /// <summary>
        /// The populate replicated agents info.
        /// </summary>
        /// <param name="replicatedAgents">
        /// The replicated agents.
        /// </param>
        private void PopulateReplicatedAgentsInfo(IEnumerable<ReplicatedAgentRequestBase> replicatedAgents)
        {
            // Agents not known locally are left unchanged. Known ones are overwritten from the
            // local agent, including machine flags.
            foreach (var replicatedAgent in replicatedAgents)
            {
                IAgent agent;
                if (_agentsProvider.AllKnownAgents.TryGetValue(replicatedAgent.AgentInfo.Id, out agent))
                {
                    replicatedAgent.AgentInfo.DisplayName = agent.DisplayName;
                    // A null host URI gives empty host name and URI strings; otherwise the host
                    // part and the full URI text are used.
                    replicatedAgent.AgentInfo.HostName = agent.Descriptor.HostUri == null
                                                             ? string.Empty
                                                             : agent.Descriptor.HostUri.Host;
                    replicatedAgent.AgentInfo.HostUri = agent.Descriptor.HostUri == null
                                                            ? string.Empty
                                                            : agent.Descriptor.HostUri.ToString();
                    replicatedAgent.IsCluster = agent.IsCluster;
                    replicatedAgent.ParentClusterId = agent.ParentClusterId;
                    replicatedAgent.ParentAgentId = agent.ParentAgentId;
                    replicatedAgent.EncryptionKeyId = agent.EncryptionKeyId;
                    replicatedAgent.EnableSafeDataStoring = agent.Configuration.OfProtection.Get().StorageConfiguration.EnableSafeDataStoring;
                    replicatedAgent.MachineFlags = agent.MachineFlags;
                }
            }
        }

        /// <summary>
        /// The on agent converted event handler.
        /// </summary>
        /// <param name="sender">
        /// The sender.
        /// </param>
        /// <param name="arguments">
        /// The arguments.
        /// </param>
        private void OnAgentConvertedEventHandler(object sender, AgentEventArgs arguments)
        {
            // Only agents that are replicated copies are handled. Their master core is taken by
            // indexer from the id they were replicated from.
            var replicatedAgent = arguments.Agent as IReplicatedAgent;

            if (replicatedAgent != null)
            {
                var masterCoreId = replicatedAgent.ReplicatedFromCoreId;

                var masterCore = _remoteCoresStorage.AllMasterCores[masterCoreId];

                IRemoteReplicatedMasterAgent masterAgent = masterCore.FindReplicatedAgentById(replicatedAgent.Id);

                if (masterAgent == null)
                {
                    throw new ReplicationException(
                        SafeFormatter.Format(
                            ReplicationLocalization.Culture,
                            ReplicationLocalization.AnAgentWithIdShouldExistOnTheRemoteMasterCoreButItDoesNot,
                            replicatedAgent.Id,
                            masterCoreId));
                }

                // && binds tighter than ||, so this reads as (Replication and Offline) or
                // RecoveryPointsOnly. An online Replication agent gives ActiveReplicationPairing.
                var isConnectionLost = replicatedAgent.AgentType == AgentType.Replication &&
                                       replicatedAgent.Status == AgentStatus.Offline ||
                                       replicatedAgent.AgentType == AgentType.RecoveryPointsOnly;
                masterAgent.UpdatePairingState(
                    isConnectionLost
                        ? ReplicationPairingState.ConnectionLost
                        : ReplicationPairingState.ActiveReplicationPairing);
            }
        }

        /// <summary>
        /// The on agent deleting event handler.
        /// </summary>
        /// <param name="sender">
        /// The sender.
        /// </param>
        /// <param name="e">
        /// The e.
        /// </param>
        private void OnAgentDeletingEventHandler(object sender, AgentEventArgs e)
        {
            // Finds every slave core holding this agent. ToArray takes the snapshot before any
            // DeleteAgent call runs.
            var slaveCoresToDeleteAgent = _remoteCoresStorage.AllSlaveCores.Values.Where(x =>
                                                                                     x.ReplicatedAgents.Select(
                                                                                         r => r.Id)
                                                                                      .Contains(e.Agent.Id)).ToArray();

            foreach (var slaveCore in slaveCoresToDeleteAgent)
            {
                slaveCore.DeleteAgent(e.Agent.Id);
            }
        }

        /// <summary>
        /// The wait for jobs completing.
        /// </summary>
        /// <param name="jobSelector">The job selector.</param>
        /// <exception cref="System.ArgumentNullException">The jobSelector is null (Nothing in Visual Basic).</exception>
        private void WaitForJobsCompleting(Func<IBackgroundJob, bool> jobSelector)
        {
            var awaitStarted = DateTime.UtcNow;
            while (true)
            {
                var activeJobs = _backgroundJobsProvider.ActiveJobs.Where(jobSelector);
                if (!activeJobs.Any())
                {
                    break;
                }

                if (DateTime.UtcNow > awaitStarted + JobCancelingTimeout)
                {
                    _logger.Warn("Some active jobs were not completed correctly due to timeout.");
                    break;
                }

                Thread.Sleep(200);
            }
        }

        /// <summary>
        /// Check whether current master core is already protected
        /// </summary>
        /// <param name="agentsId"></param>
        /// <param name="masterCoreId"></param>
        private void VerifyAgentsAlreadyPresentedOnSlave(IEnumerable<Guid> agentsId, Guid masterCoreId)
        {
            // Service-provider agents are left out. Both sequences are lazy, so the agent id list
            // is enumerated again by each check.
            var allAgents = this._agentsProvider.AllKnownAgents.Values
                .Where(x => x.AgentType != AgentType.ServiceProvider);

            List<AgentReplicationDeniedException> exceptions = new List<AgentReplicationDeniedException>();

            //Locally protected
            var locallyProtectedAgents = allAgents
                .Where(x => agentsId.Contains(x.Id)).ToList();
            // The first check: any listed agent already known on this core is refused as already
            // present.
            exceptions.AddRange(locallyProtectedAgents.Select(a =>
                new AgentReplicationDeniedException(
                    Replay.Localization.Base.Contracts.SafeFormatter.Format(
                        ReplicationLocalization.Culture,
                        ReplicationLocalization.AgentAlreadyPresentOnSlave,
                        a.DisplayName,
                        this._whiteLabelingService.WhiteLabelingInfo.CoreProductName),
                    a.Id.ToString())));

            if (masterCoreId != Guid.Empty)
            {
                // The master id is also looked up among slave cores; agents this core already
                // replicates to that core are refused.
                var slaveCore = _remoteCoresStorage.AllSlaveCores.GetValueOrDefault(masterCoreId);

                List<IReplicatedAgent> agentsReplicatedFromCurrentCore;

                if (slaveCore != null)
                {
                    var replicatedAgents = slaveCore
                        .ReplicatedAgents.Where(x => agentsId.Contains(x.Id)).ToList();

                    exceptions.AddRange(replicatedAgents.Select(a =>
                        new AgentReplicationDeniedException(
                            Replay.Localization.Base.Contracts.SafeFormatter.Format(
                                ReplicationLocalization.Culture,
                                ReplicationLocalization.AgentAlreadyReplicatedFromSlaveCore,
                                this._whiteLabelingService.WhiteLabelingInfo.AgentProductName,
                                a.DisplayName,
                                this._whiteLabelingService.WhiteLabelingInfo.CoreProductName),
                            a.Id.ToString())));                   
                }

                // Agents replicated here from some other core are refused; copies that came from
                // this same master core pass this check.
                agentsReplicatedFromCurrentCore = this._agentsProvider.ReplicatedAgents.Values
                    .Where(x => agentsId.Contains(x.Id) && x.ReplicatedFromCoreId != masterCoreId).ToList();

                exceptions.AddRange(agentsReplicatedFromCurrentCore.Select(a =>
                        new AgentReplicationDeniedException(
                            Replay.Localization.Base.Contracts.SafeFormatter.Format(
                                ReplicationLocalization.Culture,
                                ReplicationLocalization.AgentIsReplicatedFromAnotherCore,
                                this._whiteLabelingService.WhiteLabelingInfo.AgentProductName,
                                a.DisplayName,
                                this._whiteLabelingService.WhiteLabelingInfo.CoreProductName),
                            a.Id.ToString())));

                if (exceptions.Count > 0)
                {
                    // Grouping by agent id keeps the first error for each agent, so an agent that
                    // hits several checks reports the earliest one, in check order.
                    throw new AggregateException(exceptions.GroupBy(a => a.AgentId).Select(g => g.First()));
                }
            }
        }

        /// <summary>
        /// The verify core pairing ability by request.
        /// </summary>
        /// <param name="descriptor">
        /// The descriptor.
        /// </param>
        /// <returns>
        /// The Replay.Core.Contracts.Replication.RemoteCoreSummaryInfo.
        /// </returns>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "HttpUnauthorizedRequestException was intercepted and next we just indirectly try to check if old core connected")]
        private RemoteCoreSummaryInfo VerifyCorePairingAbilityByRequest(RemoteCoreDescriptor descriptor)
        {
            // The client carries no credentials, matching the request style of pairing.
            var coreClient = this._coreReplicationClientFactory.Create(descriptor.Uri);
            try
            {
                return coreClient.VerifyCorePairingAbilityByRequest(_thisCoreSummaryInfo);
            }
            catch (WCFClientBase.ClientServerErrorException e)
            {
                throw CreateProperReplicationException(e);
            }
            catch (WCFClientBase.HttpUnauthorizedRequestException e)
            {
                // The message is prepared first, but it is used only if the remote core turns out
                // to be reachable.
                var errorMessage = SafeFormatter.Format(
                    ReplicationLocalization.Culture,
                    ReplicationLocalization.OldCoreConnected,
                    _whiteLabelingService.WhiteLabelingInfo.CoreProductName);

                // if the remote core cannot even return its id, the credentials are incorrect;
                // otherwise the remote core is an old one
                try
                {
                    // A second, unauthenticated call tells the cases apart: if even GetCoreIdByUrl
                    // fails, the failure is reported as invalid credentials.
                    coreClient.GetCoreIdByUrl();
                }
                catch (Exception)
                {
                    throw new Contracts.Replication.UnauthorizedRequestException(SafeFormatter.Format(CultureInfo.CurrentCulture, ReplicationLocalization.UnableToConnectToRemoteServerWithInvalidCredentials, _whiteLabelingService.WhiteLabelingInfo.CoreProductName), (e.InnerException ?? e));
                }

                // The remote answered GetCoreIdByUrl but refused the verification, which is
                // reported as an older core.
                throw new OldCoreConnectedException(errorMessage, e.InnerException ?? e);
            }
        }

        /// <summary>
        /// Verifies the core pairing ability by demand.
        /// </summary>
        /// <param name="descriptor">The remote core descriptor.</param>
        /// <returns>Remote core summary info.</returns>
        private RemoteCoreSummaryInfo VerifyCorePairingAbilityByDemand(RemoteCoreDescriptor descriptor)
        {
            // Uses the descriptor's credentials, so an unauthorized reply can only mean the
            // credentials are wrong.
            var coreClient = _coreReplicationClientFactory.Create(
                descriptor.Uri,
                descriptor.Credentials);

            try
            {               
                return coreClient.VerifyCorePairingAbilityByDemand(_thisCoreSummaryInfo);
            }
            catch (WCFClientBase.ClientServerErrorException e)
            {
                throw CreateProperReplicationException(e);
            }
            catch (WCFClientBase.HttpUnauthorizedRequestException ex)
            {
                // since there is no core id in the request, if response status code is `unauthorized`, credentials were incorrect
                throw new Contracts.Replication.UnauthorizedRequestException(SafeFormatter.Format(CultureInfo.CurrentCulture, ReplicationLocalization.UnableToConnectToRemoteServerWithInvalidCredentials, _whiteLabelingService.WhiteLabelingInfo.CoreProductName), (ex.InnerException ?? ex));
            }
        }

        /// <summary>
        /// Creates the proper replication exception.
        /// </summary>
        /// <param name="exception">The exception.</param>
        /// <returns>Returns Replication Exception.</returns>
        private ReplicationException CreateProperReplicationException(
            WCFClientBase.ClientServerErrorException exception)
        {
            // Mapping is based on the inner exception: old-core errors, self-replication, and
            // otherwise unable to connect.
            var actualException = exception.InnerException;

            if (IsOldCoreConnectionError(actualException))
            {
                var errorMessage = SafeFormatter.Format(
                    ReplicationLocalization.Culture,
                    ReplicationLocalization.OldCoreConnected,
                    _whiteLabelingService.WhiteLabelingInfo.CoreProductName);

                return new OldCoreConnectedException(errorMessage, exception.InnerException);
            }

            // A remote self-replication refusal is rewrapped with the local message, keeping the
            // remote exception as the cause.
            var replicationToSelfException = actualException as ReplicationToSelfNotSupportedException;
            if (replicationToSelfException != null)
            {
                return new ReplicationToSelfNotSupportedException(
                    ReplicationLocalization.ReplicationToSelfDenied,
                    replicationToSelfException);
            }

            // When there is no inner exception, the wrapper itself becomes the cause.
            return new Contracts.Replication.UnableToConnectToRemoteServerException(ReplicationLocalization.UnableToConnectToRemoteServer, (actualException ?? exception));
        }

        /// <summary>
        /// The verify core version.
        /// </summary>
        /// <param name="coreId">
        /// The core id.
        /// </param>
        /// <param name="masterCoreVersion">
        /// The master core version.
        /// </param>
        /// <param name="slaveCoreVersion">
        /// The slave core version.
        /// </param>
        /// <exception cref="OldCoreConnectedException">
        /// Throws if master core is newer than the slave core or older than the oldest supported version.
        /// </exception>
        private void VerifyCoreVersion(
            Guid coreId,
            Version masterCoreVersion,
            Version slaveCoreVersion)
        {
            var developmentVersion = new Version(1, 0, 0, 0);

            // local test version handling 
            if (masterCoreVersion == null ||
                masterCoreVersion == developmentVersion ||
                slaveCoreVersion == developmentVersion)
            {
                return;
            }

            if (slaveCoreVersion < masterCoreVersion)
            {
                // return negative response - source core will delete this core
                _logger.Debug(
                    "Failed to accept replication with core with version. '{0}' older then current '{1}'.",
                     masterCoreVersion,
                     slaveCoreVersion);
                throw new OldCoreConnectedException(
                    SafeFormatter.Format(
                        ReplicationLocalization.Culture,
                        ReplicationLocalization.TargetCoreVersionIsNotCompatible,
                        Common.WhiteLabeling.Contracts.WhiteLabelStrings.CoreProductName,
                        slaveCoreVersion,
                        masterCoreVersion));
            }

            if (masterCoreVersion < OldestSupportedMasterCoreVersion)
            {
                // return negative response - source core will delete this core
                _logger.Debug(
                    "Failed to accept replication with core version '{0}' older then '{1}'",
                    masterCoreVersion,
                    OldestSupportedMasterCoreVersion);
                _eventGenerator.GenerateEvent<ReplicationDeniedDueToOldVersionSourceCoreEvent, RemoteMasterCoreEventDetailsInfo>(new RemoteMasterCoreEventDetailsInfo(coreId));
                throw new OldCoreConnectedException(
                    SafeFormatter.Format(
                        ReplicationLocalization.Culture,
                        ReplicationLocalization.SourceCoreVersionIsNotCompatible,
                        OldestSupportedMasterCoreVersion));
            }
        }

        /// <summary>
        /// Checks whether the O3E repository has enough free space for replication.
        /// </summary>
        /// <param name="repository">
        /// The repository.
        /// </param>
        /// <returns>
        /// True if there is enough free space.
        /// </returns>
        private static bool IsO3ERepositoryHasEnoughSpace(IO3ERepository repository)
        {
            // Missing statistics count as not enough space. Otherwise free space, capacity minus
            // used, must be strictly above MinimalRequiredO3ESpace.
            var statistics = repository.NativeO3EStatistics;
            return statistics != null &&
                (statistics.PhysicalCapacity - statistics.PhysicallyUsed) > MinimalRequiredO3ESpace;
        }

        /// <summary>
        /// True if exception indicates pairing with old version of core
        /// </summary>
        /// <param name="error">
        /// error that occurred during remote procedure call
        /// </param>
        /// <returns>
        /// True it it is old core pairing error
        /// </returns>
        private static bool IsOldCoreConnectionError(Exception error)
        {
            // A null error matches neither type, so it returns false.
            return error is MissingMethodException || error is OldCoreConnectedException;
        }

        /// <summary>
        /// Gets the available repositories internal.
        /// </summary>
        /// <param name="coreInfo">The core info.</param>
        /// <returns>Repositories.</returns>
        private IEnumerable<IRepository> GetAvailableRepositoriesInternal(RemoteCoreSummaryInfo coreInfo)
        {
            // DVM repositories are always offered. O3E phantom repositories are added only for a
            // core at the development version or at least Release620, and Union drops duplicates.
            IEnumerable<IRepository> vmRepositories = _repositoriesProvider.DvmRepositories.Values;
            if (ReleaseVersion.Development == coreInfo.Version || ReleaseVersion.Release620 <= coreInfo.Version)
            {
                IEnumerable<IRepository> physicalListRepositories = _repositoriesProvider.O3EPhantomRepositories.Values;
                return vmRepositories.Union(physicalListRepositories);
            }                

            return vmRepositories;
        }

        /// <summary>
        /// Gets the available repositories internal.
        /// </summary>
        /// <returns>Repositories.</returns>
        private IEnumerable<IRepository> GetAvailableRepositoriesInternal()
        {
            // Used when no remote core info is given, so only DVM repositories are returned.
            return _repositoriesProvider.DvmRepositories.Values;
        }
        #endregion
    }
}
