/*
 * Manages the agents known to the core: it loads every stored agent's protection settings when it
 * is built, creates and pairs new agents from add requests, and changes host names, ports,
 * credentials, display names, tags and repository links on existing ones. All agent instances live
 * in the shared agents storage, which is also exposed as AgentsProvider, and each agent keeps its
 * persisted state in its own Configuration sections. Creation flows from metadata fetched through
 * a fresh agent client, then validation, optional pairing, settings and configuration, then
 * AddAgent, which stores the agent and raises events. Repository deletion, metadata cache updates,
 * configuration backup and restore, and a one-time repair after certificate upgrade are also
 * handled here.
 */
using Replay.Common.Containers.Implementation.Collections;
using Replay.Common.Contracts;
using Replay.Common.Contracts.CollectionAlgorithms;
using Replay.Common.Contracts.CollectionDataContracts;
using Replay.Common.Contracts.Metadata;
using Replay.Common.Contracts.Metadata.Storage;
using Replay.Common.Contracts.Metadata.VolumeGroups;
using Replay.Common.Contracts.Pairing;
using Replay.Common.Contracts.Repositories;
using Replay.Common.Contracts.ServiceHost;
using Replay.Common.Contracts.Transfer;
using Replay.Common.Contracts.Virtualization.HyperV;
using Replay.Common.Implementation.Utilities.CollectionAlgorithms;
using Replay.Common.Ioc;
using Replay.Common.O3E.Phantom.Contracts;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.CoreConfigurationBackupRestore;
using Replay.Core.Contracts.Events;
using Replay.Core.Contracts.Events.EventDefinitions.Protection.Machines;
using Replay.Core.Contracts.Events.Notificators;
using Replay.Core.Contracts.HyperV.Agents;
using Replay.Core.Contracts.Licensing;
using Replay.Core.Contracts.Limitation;
using Replay.Core.Contracts.Metadata.Cache;
using Replay.Core.Contracts.O3E.Phantom;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Contracts.Replication;
using Replay.Core.Contracts.Repositories;
using Replay.Core.Contracts.Settings;
using Replay.Core.Contracts.Transfer;
using Replay.Core.Contracts.Transfer.TransferSchedule;
using Replay.Core.Implementation.HyperV.Agents;
using Replay.Core.Implementation.Rollback;
using Replay.Core.Implementation.Transfer;
using Replay.Core.Implementation.VSphere;
using Replay.Localization.Base.Contracts;
using Replay.Logging;
using Replay.Reporting.Contracts;
using Replay.ServiceHost.Contracts.Certificates;
using Replay.ServiceHost.Contracts.Configuration;
using Replay.ServiceHost.Contracts.Services;
using Replay.ServiceHost.Implementation.Configuration;
using Replay.ServiceHost.Implementation.Services;
using Microsoft.Http;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.Caching;
using System.Threading;
using System.Threading.Tasks;

namespace Replay.Core.Implementation.Agents
{
    ///<summary>
    /// Provides a set of methods to manage agents.
    ///</summary>
    [SuppressMessage( "Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling", Justification = "Agree, but all functionality here must be here." )]
    [DependsOnService( typeof ( IAlertsNotificationService ) )]
    [DependsOnService( typeof ( IBackgroundJobService ) )]
    [RestoreAfter( typeof ( ILicenseService ) )]
    public class AgentsService : BaseService, IAgentsServiceImplementation, IAgentsService
    {
        /// <summary>
        /// One logger shared by all instances of the service; it is static, so it exists before any
        /// constructor runs.
        /// </summary>
        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

        private readonly IAgentClientFactory _agentClientFactory;
        private readonly ICertificateService _certificateService;

        private readonly IAgentFactory _agentFactory;

        private readonly IBackgroundJobsProvider _backgroundJobsProvider;
        private readonly IMetadataCacheService _metadataCacheService;
        private readonly ICommonMetadataService _commonMetadataService;

        /// <summary>
        /// Child configuration namespace named "Agents". Each agent's protection settings are
        /// stored under its id as the key, and further sections under "&lt;id&gt;" combined with a
        /// sub-name, as RestoreConfiguration shows.
        /// </summary>
        private readonly IConfigurationService _agentsConfigurationService;

        private readonly IRecoveryPointsProvider _recoveryPointsProvider;

        private readonly IRecoveryPointsService _recoveryPointsService;
        private readonly IAgentsRecoveryPointsProvider _agentRecoveryPointsProvider;
        private readonly IAgentsMetadataHelper _metadataHelper;

        private readonly IAgentJobsCanceler _agentJobsCanceler;
        private readonly IRemoteCoresProvider _remoteCoresProvider;

        private readonly IEventGenerator _eventGenerator;

        private readonly IAgentsStorage _agentsStorage;
        private readonly IAgentsValidationHelperInternal _agentsValidationHelper;
        private readonly IAgentsConnectionHelperInternal _agentsConnectionHelper;
        private readonly IAgentVolumesFiltrationHelper _agentVolumesFiltrationHelper;
        private readonly IAgentsServiceEventsRaiser _agentsServiceEventsRaiser;
        private readonly IRepositoriesProvider _repositoriesProvider;
        private readonly IVersionLimitationManager _versionLimitationManager;

        private readonly IBatchProtectionPauseManager _batchProtectionPauseManager;

        private readonly IServicesContainer _servicesContainer;
        private readonly ICoreSettingsService _coreSettingsService;
        private static readonly Version MinimalDirectToTagetVersion = new Version( 7, 0, 0, 0 );
        private static readonly Version DebugVersion = new Version( 1, 0, 0, 0 );

        [SuppressMessage( "Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling", Justification = "Refactoring will never happen" )]
        public AgentsService( IAgentClientFactory agentClientFactory, ICertificateService certificateService, IRepositoriesProvider repositoriesProvider, IAgentFactory agentFactory, IBackgroundJobsProvider backgroundJobsProvider,
            IMetadataCacheService metadataCacheService, ICommonMetadataService commonMetadataService, IAgentsStorage agentStorage, IAgentsMetadataHelper metadataHelper, IAgentJobsCanceler agentJobsCanceler,
            IAgentsValidationHelperInternal agentsValidationHelper, IAgentsConnectionHelperInternal agentsConnectionHelper, IAgentVolumesFiltrationHelper agentVolumesFiltrationHelper, IConfigurationService configurationService,
            IAgentsServiceEventsRaiser agentsServiceEventsRaiser, IRecoveryPointsProvider recoveryPointsProvider,
            IAgentsRecoveryPointsProvider agentRecoveryPointsProvider, IRemoteCoresProvider remoteCoresProvider,
            IEventGenerator eventGenerator, IRecoveryPointsService recoveryPointsService, IVersionLimitationManager versionLimitationManager,
            IBatchProtectionPauseManager batchProtectionPauseManager, IServicesContainer servicesContainer, ICoreSettingsService coreSettingsService )
        {
            _agentsStorage = agentStorage;
            _agentClientFactory = agentClientFactory;
            _certificateService = certificateService;
            _repositoriesProvider = repositoriesProvider;
            // When repositories are deleted, DeleteRepositoryHandler clears or reassigns the
            // repository id of every agent that pointed at them.
            repositoriesProvider.RepositoryDeleted += DeleteRepositoryHandler;
            _agentFactory = agentFactory;
            _backgroundJobsProvider = backgroundJobsProvider;
            _metadataCacheService = metadataCacheService;
            // After a metadata cache refresh, protected agents process the new metadata; other
            // agent kinds are ignored by the handler.
            _metadataCacheService.MetadataCacheUpdated += MetadataCacheUpdatedHandler;
            // When an agent's metadata changes, its protection configuration re-links its volume
            // entries to the volume list in the new metadata.
            _metadataCacheService.MetadataChanged += ( s, e ) => e.Agent.Configuration.OfProtection.ReconnectVolumes( e.AgentMetadata.Volumes );
            _commonMetadataService = commonMetadataService;
            _metadataHelper = metadataHelper;
            _agentJobsCanceler = agentJobsCanceler;
            _agentsValidationHelper = agentsValidationHelper;
            _agentsConnectionHelper = agentsConnectionHelper;
            _agentVolumesFiltrationHelper = agentVolumesFiltrationHelper;
            _agentRecoveryPointsProvider = agentRecoveryPointsProvider;
            _recoveryPointsProvider = recoveryPointsProvider;
            _recoveryPointsService = recoveryPointsService;
            _remoteCoresProvider = remoteCoresProvider;
            _eventGenerator = eventGenerator;
            _versionLimitationManager = versionLimitationManager;
            _batchProtectionPauseManager = batchProtectionPauseManager;
            _servicesContainer = servicesContainer;
            _coreSettingsService = coreSettingsService;

            _agentsServiceEventsRaiser = agentsServiceEventsRaiser;

            // This must be assigned before LoadAllAgents runs on the next lines, because loading
            // reads every agent's settings from this namespace.
            _agentsConfigurationService = configurationService.OpenChildNamespace( "Agents" );

            // LoadAllAgents is a lazy iterator. Agents are built, adjusted and announced through
            // OnAgentLoaded only as storage enumerates the sequence.
            _agentsStorage.LoadAgents( LoadAllAgents() );

            // The repair check runs on the thread pool about 100 ms later, so the constructor
            // returns without waiting for it. The returned task is not observed.
            Task.Delay( 100 ).ContinueWith( _ => RepairAgentsIfNeeded() );
        }

        /// <summary>
        /// This is the same object as the storage field, so agents added or removed through this
        /// service are visible to every reader of AgentsProvider.
        /// </summary>
        public IAgentsProvider AgentsProvider => _agentsStorage;

        public IAgentsServiceEventsRaiser AgentsServiceEventsRaiser => _agentsServiceEventsRaiser;

        public IAgentJobsCanceler JobsCanceler => _agentJobsCanceler;

        public IAgentsConnectionHelper AgentsConnectionHelper => _agentsConnectionHelper;

        public IAgentsValidationHelper AgentsValidationHelper => _agentsValidationHelper;

        /// <summary>
        /// Builds a new client for the descriptor on each call and lets the metadata helper fetch
        /// the metadata. Only the two client exception types below are translated; any other
        /// exception reaches the caller unchanged.
        /// </summary>
        public AgentMetadata GetAgentMetadata( AgentDescriptor agentDescriptor, CancellationToken cancellationToken )
        {
            try
            {
                return _metadataHelper.GetMetadata( agentDescriptor, _agentClientFactory.Create( agentDescriptor ), cancellationToken );
            }
            catch ( WCFClientBase.HttpUnauthorizedRequestException httpEx )
            {
                // An unauthorized HTTP response is reported as wrong credentials for protection,
                // with the original exception kept as the inner one.
                throw new InvalidOperationException( AgentsLocalization.WrongCredentialsForProtect, httpEx );
            }
            catch ( WCFClientBase.ClientServerErrorException ex )
            {
                // The host name is formatted into the localized message so the caller can tell
                // which machine failed.
                throw new OperationFailedException( SafeFormatter.Format( AgentsLocalization.Culture, AgentsLocalization.FailedGetMetadata, agentDescriptor.HostName ), ex );
            }
        }

        /// <summary>
        /// Works like GetAgentMetadata but returns the smaller summary. Only client-server errors
        /// are translated here; an unauthorized response is not caught and propagates as thrown.
        /// </summary>
        public AgentSummaryMetadata GetAgentSummaryMetadata( AgentDescriptor agentDescriptor, CancellationToken cancellationToken )
        {
            try
            {
                return _metadataHelper.GetSummaryMetadata( agentDescriptor, _agentClientFactory.Create( agentDescriptor ), cancellationToken );
            }
            catch ( WCFClientBase.ClientServerErrorException ex )
            {
                throw new OperationFailedException( SafeFormatter.Format( AgentsLocalization.Culture, AgentsLocalization.FailedGetMetadata, agentDescriptor.HostName ), ex );
            }
        }

        /// <summary>
        /// Fetches live metadata with no cancellation and then filters it. Any failure from
        /// GetAgentMetadata propagates from here.
        /// </summary>
        public VolumesCollection GetAgentVolumesAvailableForProtection( AgentDescriptor agentDescriptor )
        {
            return GetAgentVolumesAvailableForProtection( GetAgentMetadata( agentDescriptor, CancellationToken.None ), agentDescriptor );
        }

        /// <summary>
        /// Null metadata yields an empty collection instead of an error.
        /// GetAgentDetailsInfoInternal relies on this when an agent has no cached metadata yet.
        /// </summary>
        public VolumesCollection GetAgentVolumesAvailableForProtection( AgentMetadata agentMetadata, AgentDescriptor agentDescriptor )
        {
            var agentVolumes = new VolumesCollection();
            if ( agentMetadata != null )
            {
                // The filtering helper decides which volumes may be protected; its result is
                // materialized into a new collection.
                agentVolumes = new VolumesCollection( _agentVolumesFiltrationHelper.SelectAgentVolumesAvailableForProtection( agentMetadata, agentDescriptor ).ToList() );
            }
            return agentVolumes;
        }

        public VolumeGroupsCollection GetAgentVolumeGroupsAvailableForProtection( AgentDescriptor agentDescriptor )
        {
            return GetAgentVolumeGroupsAvailableForProtection( GetAgentMetadata( agentDescriptor, CancellationToken.None ), agentDescriptor, true );
        }

        /// <summary>
        /// Derives groups in three steps: filter the protectable volumes, derive volume components
        /// from them, then let the common metadata service group volumes and components. The
        /// grouping flag is passed through to the last step. Null metadata gives an empty
        /// collection.
        /// </summary>
        public VolumeGroupsCollection GetAgentVolumeGroupsAvailableForProtection( AgentMetadata agentMetadata, AgentDescriptor agentDescriptor, bool isVolumeGroupingEnabled = true )
        {
            if ( agentMetadata != null )
            {
                var agentVolumes = GetAgentVolumesAvailableForProtection( agentMetadata, agentDescriptor );
                var volumeComponentCollection = _commonMetadataService.GetVolumeComponentsFromVolumes( agentMetadata, agentVolumes );
                var volumeGroupsCollection = _commonMetadataService.GetVolumeGroupsFromVolumes( agentMetadata, agentVolumes, volumeComponentCollection, isVolumeGroupingEnabled );
                return volumeGroupsCollection;
            }
            return new VolumeGroupsCollection();
        }

        /// <summary>
        /// Flattens the selected groups into one volume list and asks the filtering helper which of
        /// those volumes hold any of the given repository paths. An empty selection never throws.
        /// </summary>
        public void VerifyAgentVolumesAreNotInConflictWithRepositoryPaths( AgentDescriptor agentDescriptor, VolumeGroupsCollection selectedVolumeGroups, ICollection<string> repositoryPaths )
        {
            var groupedVolumes = selectedVolumeGroups.SelectMany( x => x.Volumes ).ToList();
            var volumesContainingCoreRepositories = _agentVolumesFiltrationHelper.SelectAgentVolumesContainingCoreRepositories( agentDescriptor, groupedVolumes, repositoryPaths ).ToList();

            if ( volumesContainingCoreRepositories.Any() )
            {
                // The exception is built by OnProtectingVolumesWithRepositories, which lists the
                // offending volume names in its message.
                throw OnProtectingVolumesWithRepositories( volumesContainingCoreRepositories );
            }
        }

        /// <summary>
        /// Builds a fully configured agent from an add request but does not put it into storage;
        /// callers such as AddAgents do that through AddAgent. The order matters: connect and take
        /// the id, fetch metadata, adjust the descriptor for clustered Hyper-V hosts, fill the
        /// protection configuration, validate, pair, then build the settings and the agent.
        /// </summary>
        [SuppressMessage( "Microsoft.StyleCop.CSharp.NamingRules", "SA1305:FieldNamesMustNotUseHungarianNotation", Justification = "Nothing in this file uses hungarian notation" )]
        [SuppressMessage( "Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling", Justification = "It's ok" )]
        public IAgent CreateAgent( AddAgentRequest addAgentRequest )
        {
            // Recovery-points-only requests take a separate path that neither connects to a
            // machine nor pairs with one.
            var addRecoveryPointsAgentRequest = addAgentRequest as AddRecoveryPointsAgentRequest;
            if ( addRecoveryPointsAgentRequest != null )
            {
                return CreateRecoveryPointsAgent( addRecoveryPointsAgentRequest );
            }

            var agentDescriptor = addAgentRequest.Descriptor;
            var agentProtectionConfiguration = addAgentRequest.AgentProtectionConfiguration;

            var agentClient = _agentClientFactory.Create( agentDescriptor );
            // Cluster descriptors keep the id they arrive with. Every other type takes its id from
            // the remote machine, verified with optional authentication.
            if ( agentDescriptor.AgentType != AgentType.ClusterType )
            {
                agentDescriptor.Id = agentClient.VerifyConnectWithOptionalAuthentication( true, CancellationToken.None );
            }
            var agentMetadata = _metadataHelper.GetMetadata( agentDescriptor, agentClient, CancellationToken.None );

            // A machine counts as a Hyper-V host only when its metadata reports a clustered
            // Hyper-V server and the descriptor carries the DiscoverAsHyperVHost flag. Both
            // conditions must hold.
            bool isHyperVHost = agentMetadata.HyperVServerMetadata != null && agentMetadata.HyperVServerMetadata.IsClustered &&
                                agentDescriptor.MachineFlags.HasFlag( MachineFlags.DiscoverAsHyperVHost );

            if ( isHyperVHost )
            {
                agentDescriptor.HostName = agentMetadata.HyperVServerMetadata.Server;
                agentDescriptor.DisplayName = agentMetadata.HyperVServerMetadata.DisplayName;
                UriBuilder uriBuilder = new UriBuilder( agentDescriptor.HostUri ) { Host = agentDescriptor.HostName };
                agentDescriptor.HostUri = uriBuilder.Uri;
            }

            _agentsValidationHelper.VerifyOldAgentsMetadataCredentials( agentDescriptor.MetadataCredentials, agentMetadata.AgentFeatures );

            // ESX servers and recovery-points-only agents keep their protection configuration as
            // given. All other types get their groups, default schedules and resolved repository
            // id filled in first.
            if ( agentDescriptor.AgentType != AgentType.EsxServer &&
                 agentDescriptor.AgentType != AgentType.RecoveryPointsOnly )
            {
                FillAgentProtectionConfiguration( agentProtectionConfiguration, agentDescriptor, agentMetadata,
                    addAgentRequest.FillWithDefaultProtectionConfiguration, addAgentRequest.FillVolumeNamesForDeploy,
                    addAgentRequest.DeleteOldRecoveryPoints );
            }

            // Runs after filling, so default groups built from metadata are checked too. Selected
            // volumes are matched to the metadata volumes by display name.
            ValidateSelectedVolumesAreNotInConflictWithAnyRepository( addAgentRequest, agentMetadata.Volumes );

            // Validation sees the storage configuration after GetRealRepositoryId has possibly
            // replaced its repository id, and it is cancelled when the service host shuts down.
            _agentsValidationHelper.ValidateAgentCreationParameters( agentDescriptor,
                agentProtectionConfiguration.StorageConfiguration, _servicesContainer.ShutdownCancellationToken );

            AgentPairingResponse pairingResponse = null;
            // Cluster, ESX server and Hv agents are not paired, so pairingResponse stays null and
            // their settings carry no certificate data.
            if ( agentDescriptor.AgentType != AgentType.ClusterType && agentDescriptor.AgentType != AgentType.EsxServer && agentDescriptor.AgentType != AgentType.Hv )
            {
                IO3ERepository o3eRepository;
                O3ECredentials o3ECredentials = null;
                // When the target repository is an O3E phantom repository, its credentials are
                // passed along to the pairing call; otherwise null is passed.
                if ( _repositoriesProvider.O3EPhantomRepositories.TryGetValue( agentProtectionConfiguration.StorageConfiguration.RepositoryId, out o3eRepository ) )
                {
                    o3ECredentials = o3eRepository.Credentials;
                }

                pairingResponse = _agentsConnectionHelper.EstablishPairing( agentDescriptor, agentClient, CancellationToken.None, o3ECredentials );
            }

            // in case if now true agent is added (not recovery - only)
            RemoveRecoveryPointsOnlyAgentConfig( agentDescriptor.Id );

            // Uses the descriptor as modified above, so a Hyper-V host's settings hold the
            // server's host name and URI.
            var protectionSettings = CreateAgentProtectionSettings( agentDescriptor, pairingResponse );

            var protectedAgent = CreateAndConfigureAgent( agentDescriptor.Id,
                protectionSettings, agentProtectionConfiguration, addAgentRequest.IsTransferEncrypted, agentMetadata.Version );

            // Old recovery points are deleted only when the request asks for it and the agent id
            // already has recovery points.
            if ( addAgentRequest.DeleteOldRecoveryPoints && _recoveryPointsProvider.AgentHasRecoveryPoints( agentDescriptor.Id ) )
            {
                _recoveryPointsService.DeleteOldRecoveryPoints( agentDescriptor.Id );
            }

            // A Hyper-V host agent needs its cluster agent to exist and be linked before the host
            // agent is returned.
            if ( isHyperVHost )
            {
                //when HyperV cluster is created, pairing is redirected from HyperV host (to be added, but does not exist yet) to the cluster agent
                AddHyperVClusterAgent( protectedAgent, agentMetadata, agentProtectionConfiguration, addAgentRequest.IsTransferEncrypted );
            }

            HyperVVirtualMachineAgent hvVmAgent = protectedAgent as HyperVVirtualMachineAgent;
            if ( hvVmAgent != null )
            {
                if ( agentMetadata.HyperVServerMetadata != null )
                {
                    // Single throws unless the protected virtual machine's id appears exactly once
                    // in the server metadata.
                    var virtMachine = agentMetadata.HyperVServerMetadata.VirtualMachines.Single( vm => vm.Id == hvVmAgent.Id );
                    hvVmAgent.ResourceType = virtMachine.ResourceType;
                    hvVmAgent.VirtualMachineId = virtMachine.VirtualMachineId;
                }
                else
                {
                    // Without server metadata, ResourceType and VirtualMachineId stay unset and
                    // the agent is still returned.
                    _logger.Error( "Hyper-V server metadata is not available at the time of protection {0}!", hvVmAgent.Id );
                } 
            }

            return protectedAgent;
        }

        [SuppressMessage( "Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "No reason to throw" )]
        public AddAgentsResponse AddAgents( AddProtectedAgentsRequest addProtectedAgentsRequest )
        {
            // Processes a batch of add requests and never throws for a single failure. Every error
            // is gathered into the response, while every agent that was added successfully is
            // listed in the summary collection.
            var addAgentResponse = new AddAgentsResponse() { AgentInfoSummaryCollection = new AgentInfoSummaryCollection() };
            ConcurrentList<Exception> exceptions = new ConcurrentList<Exception>();
            // The validation helper may remove bad requests from the batch; any exceptions it
            // returns are reported together with those from the loop.
            var cleaningProtectedAgentsExceptions = _agentsValidationHelper.CleanAddProtectedAgentsRequest( addProtectedAgentsRequest, _servicesContainer.ShutdownCancellationToken );
            if ( cleaningProtectedAgentsExceptions != null )
            {
                exceptions.AddRange( cleaningProtectedAgentsExceptions );
            }
            // Requests run in parallel, so the summary collection is locked while adding. The
            // exception list is a concurrent collection and needs no lock.
            Parallel.ForEach( addProtectedAgentsRequest.AddAgentRequestCollection, request =>
            {
                try
                {
                    var agent = CreateAgent( request );
                    // The agent is stored only after CreateAgent succeeds completely, and it
                    // raises the added-to-protection event.
                    AddAgent( agent, true );
                    var agentInfoSummary = agent.GetInfoSummary();
                    lock ( addAgentResponse.AgentInfoSummaryCollection )
                    {
                        addAgentResponse.AgentInfoSummaryCollection.Add( agentInfoSummary );
                    }
                }
                catch ( Exception ex )
                {
                    exceptions.Add( ex );
                }
            } );

            // All failures are wrapped into one AggregateException inside a server error on the
            // response; agents added successfully stay added.
            if ( exceptions.Any() )
            {
                var aggregateException = new AggregateException( exceptions );
                var error = new WCFClientBase.ServerError( aggregateException );
                addAgentResponse.Error = error;
            }

            return addAgentResponse;
        }

        /// <summary>
        /// Resolves the target by first checking Hyper-V cluster agents for a matching host URI,
        /// then looking up protected agents by id. After the repair it raises the repaired event.
        /// </summary>
        public void RepairPairing( AgentDescriptor agentDescriptor )
        {
            var agent = GetProtectedAgent( agentDescriptor );
            agent.Repair( agentDescriptor );

            NotifyRepairPairing( agent.Id );
        }

        /// <summary>
        /// Steps run in this order: optional deletion of recovery points, pairing repair, storage
        /// configuration, then schedule and pause state. With KeepOldSettings set, the method stops
        /// right after the storage configuration.
        /// </summary>
        public void RepairAgent( RepairAgentRequest request, bool abilityToChangeRepository )
        {
            Guid agentId = request.Descriptor.Id;

            if ( request.DeleteOldRecoveryPoints )
            {
                // This deletes all of the agent's recovery points before pairing. Failure here
                // stops the whole repair.
                _recoveryPointsService.DeleteAgentRecoveryPoints( agentId );
            }

            RepairPairing( request.Descriptor );

            SetStorageConfiguration( agentId, request.AgentStorageConfiguration, abilityToChangeRepository );

            if ( request.KeepOldSettings )
            {
                return;
            }

            if ( request.Schedule != null )
            {
                // Passes true as the last argument. SetScheduleForVolumes passes false for the
                // same call.
                AgentsProvider.AllKnownAgents[Guid.Parse( agentId.ToString() )].Configuration.OfProtection.SetOrUpdateSchedule(
                    request.Schedule.VolumeNames, request.Schedule.ScheduleConfiguration, true );
            }

            // Pausing returns at once, so the resume branch below is reached only when pausing was
            // not requested.
            if ( request.PauseProtection )
            {
                var agents = new BatchAgentsProtectionChangedRequest()
                {
                    PauseType = ProtectionPauseType.ProtectionPaused
                };

                agents.AgentIds.Add( agentId.ToString() );

                _batchProtectionPauseManager.BatchAgentsProtectionPaused( agents );
                return;
            }

            // Protection is resumed only when the request's protection configuration carries a
            // pause configuration.
            if ( !request.PauseProtection && request.AgentProtectionConfiguration.PauseConfiguration != null )
            {
                var agents = new AgentIdsStringCollection( new [] {agentId.ToString()} );

                _batchProtectionPauseManager.BatchAgentsProtectionResumed( agents );
            }
        }

        /// <summary>
        /// The id string is parsed with Guid.Parse, so a malformed id throws FormatException before
        /// any schedule is touched.
        /// </summary>
        public void SetScheduleForVolumes( string agentId, VolumeScheduleUpdateRequest volumeScheduleUpdateRequest )
        {
            AgentsProvider.AllKnownAgents[Guid.Parse( agentId )].Configuration.OfProtection.SetOrUpdateSchedule(
                volumeScheduleUpdateRequest.VolumeNames, volumeScheduleUpdateRequest.ScheduleConfiguration, false );
        }

        public void NotifyRepairPairing( Guid agentId )
        {
            Notify<AgentRepairedEvent>( agentId );
        }

        /// <summary>
        /// The passed agent is replaced by the stored instance with the same id. The comparison
        /// ignores case, so renaming "srv01" to "SRV01" returns without doing anything. A real
        /// change is validated, then applied to the agent, its repository folder metadata,
        /// replicated copies and the info cache, and an event is raised.
        /// </summary>
        public void ChangeAgentDisplayName( IAgent agent, string newDisplayName )
        {
            agent = AgentsProvider.AllKnownAgents[agent.Id];

            if ( string.Equals( newDisplayName, agent.DisplayName, StringComparison.OrdinalIgnoreCase ) )
            {
                return;
            }

            _agentsValidationHelper.ValidateAgentDisplayName( agent.Id, newDisplayName );

            agent.DisplayName = newDisplayName;
            UpdateAgentRepositoryDisplayName( agent, newDisplayName );
            ChangeReplicatedAgentDisplayName( agent, newDisplayName );

            ( (Agent)agent ).AgentCacheService.UpdateAgentInfoCache( agent.Id, agentInfo => agentInfo.DisplayName = newDisplayName, agentInfo => agentInfo.DisplayName != newDisplayName );

            _eventGenerator.GenerateEvent<AgentDisplayNameChangedEvent, ProtectionEventDetailsInfo>( new ProtectionEventDetailsInfo( agent.Id ) );
        }

        /// <summary>
        /// Moves the agent to a new host while keeping scheme, port and path. The settings are
        /// saved only when the machine at the new host answers with the same agent id; otherwise
        /// ArgumentException is thrown.
        /// </summary>
        public void ChangeHostName( IAgent agent, string newHostName )
        {
            var settings = agent.Configuration.ProtectionSettings.Get();
            var uri = settings.HostUri;
            var uriNew = new UriBuilder( uri.Scheme, newHostName, uri.Port, uri.AbsolutePath ).Uri;

            var descriptor = agent.Descriptor;
            descriptor.HostUri = uriNew;
            var agentClient = _agentClientFactory.Create( descriptor );
            // The id the new host returns is the proof that it is the same machine; it is compared
            // with the stored id on the next line.
            var agentId = agentClient.VerifyConnect( _servicesContainer.ShutdownCancellationToken );
            if ( agentId == agent.Id )
            {
                settings.HostUri = uriNew;
                agent.Configuration.ProtectionSettings.Set( settings );
                agent.Descriptor.HostUri = uriNew;

                // Process servers only get their settings updated. Other types rebuild their
                // client for the new host and start a fresh metadata cache update.
                if ( agent.AgentType != AgentType.ProcesServer )
                {
                    // ESX servers and ESX virtual machines have their own client reload. Every
                    // other type is cast to ProtectedAgent, and the cast throws if the agent is
                    // not one.
                    switch ( agent.AgentType )
                    {
                        case AgentType.EsxServer:
                            ( (EsxServerAgent)agent ).ReloadAgentClientHost( _agentClientFactory );
                            break;
                        case AgentType.EsxVirtualMachine:
                            ( (EsxVirtualMachineAgent)agent ).ReloadAgentClientHost( _agentClientFactory );
                            break;
                        default:
                            ( (ProtectedAgent)agent ).ReloadAgentClientHost( _agentClientFactory );
                            break;
                    }

                    _metadataCacheService.StartAgentMetadataCacheUpdate( agent.Id );
                }
                _eventGenerator.GenerateEvent<AgentHostNameChangedEvent, ProtectionEventDetailsInfo>( new ProtectionEventDetailsInfo( agent.Id ) );
            }
            else
            {
                // The message names both the requested host and the host still stored in the
                // settings.
                throw new ArgumentException( SafeFormatter.Format(
                    AgentsLocalization.Culture,
                    AgentsLocalization.NewHostNameDoesNotReferToAgent,
                    newHostName, settings.HostUri.Host ), "newHostName" );
            }
        }

        /// <summary>
        /// Rewrites the host part of the stored URI without contacting any machine, rebuilding the
        /// client or raising an event, so it also works while the agent is unreachable.
        /// </summary>
        public void ChangeHostNameOffline( IAgent agent, string newHostName )
        {
            var settings = agent.Configuration.ProtectionSettings.Get();
            var uri = settings.HostUri;
            var uriNew = new UriBuilder( uri.Scheme, newHostName, uri.Port, uri.AbsolutePath ).Uri;

            settings.HostUri = uriNew;
            agent.Configuration.ProtectionSettings.Set( settings );
            agent.Descriptor.HostUri = uriNew;
        }

        /// <summary>
        /// Refuses to run while a transfer or rollback job is active for the agent. If the new port
        /// already answers, it only saves. Otherwise it asks the agent, through the old port, to
        /// move to the new port.
        /// </summary>
        public void ChangePort( IAgent agent, AgentPortChangeRequest portChangeRequest )
        {
            var runningTransferJobs = _backgroundJobsProvider.GetRunningJobs<TransferJob>( agent.Id );
            if ( runningTransferJobs.Any() )
            {
                throw new InvalidOperationException( AgentsLocalization.AgentPerformsTransfer );
            }

            var runningRollbackJobs = _backgroundJobsProvider.GetRunningJobs<RollbackJob>( agent.Id );
            if ( runningRollbackJobs.Any() )
            {
                throw new InvalidOperationException( AgentsLocalization.AgentPerformsRollback );
            }

            var protectionSettings = agent.Configuration.ProtectionSettings.Get();

            var uriOld = protectionSettings.HostUri;
            var uriBuilder = new UriBuilder( uriOld ) { Port = (int)portChangeRequest.NewPortNumber };
            var uriNew = uriBuilder.Uri;

            try
            {
                var newUriAgentClient = _agentClientFactory.Create( uriNew );
                _logger.Debug( "Verifying connection using the new port number {0}", uriNew.Port );
                newUriAgentClient.VerifyConnect( _servicesContainer.ShutdownCancellationToken );
            }
            catch ( Exception ex )
            {
                _logger.DebugException( ex, "Exception caught when trying to verify connection number" );
                // The new port equals the current one and did not answer, so there is nothing to
                // change; nothing is saved and no event is raised.
                if ( uriOld.Port == portChangeRequest.NewPortNumber )
                {
                    return;
                }

                var oldUriAgentClient = _agentClientFactory.Create( uriOld );

                try
                {
                    _logger.Debug( "Sending request to change port number to {0}", uriNew.Port );
                    oldUriAgentClient.ChangePort( portChangeRequest );
                }
                catch ( HttpProcessingException hpEx )
                {
                    _logger.DebugException( hpEx, "Exception caught when trying to change port number" );
                    // An HTTP processing failure means the agent rejected the change; nothing is
                    // saved and the original exception is not attached.
                    throw new ArgumentException( AgentsLocalization.CannotChangePortNumber );
                }
                catch ( WCFClientBase.ClientServerErrorException csEx )
                {
                    _logger.DebugException( csEx, "Exception caught when trying to change port number" );
                    // The agent may already have switched ports and is simply blocked, so the new
                    // URI is saved before AgentIsOfflineException tells the caller to open it in
                    // the firewall. No port-changed event is raised on this path.
                    SaveAgentProtectionSettings( agent, protectionSettings, uriNew );
                    throw new AgentIsOfflineException( AgentsLocalization.AgentWillBeUnreachableUntilAddPortNumberInFirewallRules );
                }
            }

            // Reached when the new port answered at once or when the old-port change request
            // succeeded.
            SaveAgentProtectionSettings( agent, protectionSettings, uriNew );

            _eventGenerator.GenerateEvent<AgentPortChangedEvent, ProtectionEventDetailsInfo>( new ProtectionEventDetailsInfo( agent.Id ) );
        }
        /// <summary>
        /// Finds the stored agent by descriptor id. An unknown id returns silently, and nothing
        /// changes unless the user name or the decrypted password differs.
        /// </summary>
        public void UpgradeAgentCredentials( AgentDescriptor newDescriptor )
        {
            var agent =
                AgentsProvider.AllKnownAgents.FirstOrDefault( ag => ag.Value.Descriptor.Id == newDescriptor.Id ).Value;
            if ( agent == null )
            {
                return;
            }
            if ( agent.Descriptor.Credentials.UserName != newDescriptor.Credentials.UserName ||
                 agent.Descriptor.Credentials.PasswordDecrypted != newDescriptor.Credentials.PasswordDecrypted )
            {
                // The settings change is persisted. Only ProtectedAgent instances rebuild their
                // client so that it uses the new credentials.
                agent.Configuration.ProtectionSettings.Change(
                    settings => settings.Credentials = newDescriptor.Credentials, true );
                var agents = agent as ProtectedAgent;
                if ( agents != null )
                {
                    agents.ReloadAgentClientHost( _agentClientFactory );
                }
            }
        }

        /// <summary>
        /// Validates the ESX server descriptor and, when the server is already known, every known
        /// virtual machine of it with the server's credentials. The stored agent is cast to
        /// EsxServerAgent, so an id belonging to another agent type throws.
        /// </summary>
        public void ValidateAgentCreationParametersForDeploy( AgentDescriptor esxServerHostDescriptor )
        {
            IAgent requestAgent;
            IAgentsDictionary<IAgent> allKnownAgents = AgentsProvider.AllKnownAgents;
            AgentDescriptorCollection agents = new AgentDescriptorCollection { esxServerHostDescriptor };
            if ( allKnownAgents.TryGetValue( esxServerHostDescriptor.Id, out requestAgent ) )
            {
                IEnumerable<Guid> esxServerVirtualMachinesIds = ( (EsxServerAgent)requestAgent ).VirtualMachineAgents.Select( vmachine => vmachine.Id );
                // Only virtual machine ids present in the known agents are included. Each of their
                // descriptors gets new credentials copied from the server descriptor.
                var altern = allKnownAgents.Where( x => esxServerVirtualMachinesIds.Contains( x.Key ) ).Select( x => UpdateVirtMachineDescriptor( x.Value.Descriptor, esxServerHostDescriptor.Credentials ) );
                agents.AddRange( altern );
            }
            agents.ForEach( agentDescriptor => { this.AgentsValidationHelper.ValidateAgentCreationParametersForDeploy( agentDescriptor, CancellationToken.None ); } );
        }

        /// <summary>
        /// Builds the same descriptor list as ValidateAgentCreationParametersForDeploy and pushes
        /// the credentials to each agent through UpgradeAgentCredentials. One credentials-changed
        /// event is raised, for the server id only.
        /// </summary>
        public void UpdateAgentCredentialsForEsxServer( AgentDescriptor esxServerHostDescriptor )
        {
            IAgent requestAgent;
            IAgentsDictionary<IAgent> allKnownAgents = AgentsProvider.AllKnownAgents;
            AgentDescriptorCollection agents = new AgentDescriptorCollection { esxServerHostDescriptor };
            if ( allKnownAgents.TryGetValue( esxServerHostDescriptor.Id, out requestAgent ) )
            {
                IEnumerable<Guid> esxServerVirtualMachinesIds = ( (EsxServerAgent)requestAgent ).VirtualMachineAgents.Select( vmachine => vmachine.Id );
                var altern = allKnownAgents.Where( x => esxServerVirtualMachinesIds.Contains( x.Key ) ).Select( x => UpdateVirtMachineDescriptor( x.Value.Descriptor, esxServerHostDescriptor.Credentials ) );
                agents.AddRange( altern );
            }
            agents.ForEach( UpgradeAgentCredentials );
            _eventGenerator.GenerateEvent<AgentCredentialsChangedEvent, ProtectionEventDetailsInfo>( new ProtectionEventDetailsInfo( esxServerHostDescriptor.Id ) );
        }

        /// <summary>
        /// The tag string replaces the previous one entirely, and the change is persisted.
        /// </summary>
        public void ChangeAgentTags( IAgent agent, string tags )
        {
            agent = AgentsProvider.AllKnownAgents[agent.Id];
            agent.Configuration.ProtectionSettings.Change( settings => settings.Tags = tags, true );
        }

        /// <summary>
        /// Agents that pointed at the repository get Guid.Empty as their repository id, which is
        /// the marker AddRepositoryToUnassignedAgents later looks for.
        /// </summary>
        public void RemoveRepositoryFromAgentsProtectionConfiguration( IRepository repository )
        {
            foreach ( var agent in SelectAgentsForRepository( repository.Id ) )
            {
                agent.Configuration.OfProtection.Change( config => config.StorageConfiguration.RepositoryId = Guid.Empty, true );
                _logger.Info( "Removed repository '{0}' from agent '{1}'", repository.Name, agent.DisplayName );
            }
        }

        /// <summary>
        /// Asks the agent live on every call. Null is returned when the descriptor has no host URI.
        /// </summary>
        public GetVssWritersResponse GetWriters( IAgent agent )
        {
            return agent.Descriptor.HostUri != null ? _agentClientFactory.Create( agent.Descriptor ).GetWriters( WCFClientBase.ClientTimeoutSettings.DefaultConnectionTimeout, CancellationToken.None ) : null;
        }

        /// <summary>
        /// Keeps one entry per agent in MemoryCache.Default for one hour from the time it was
        /// fetched. A null answer is not cached, so the next call asks the agent again. Here the
        /// client is created from the host URI alone, not from the full descriptor.
        /// </summary>
        public GetVssWritersResponse GetCachedWriters( IAgent agent )
        {
            var writerssCacheName = GetWritersCacheName( agent.Id );

            var writers = MemoryCache.Default.Get( writerssCacheName ) as GetVssWritersResponse;

            if ( writers == null )
            {
                var newWriters = agent.Descriptor.HostUri != null ? _agentClientFactory.Create( agent.Descriptor.HostUri ).GetWriters( WCFClientBase.ClientTimeoutSettings.DefaultConnectionTimeout, CancellationToken.None ) : null;
                if ( newWriters != null )
                {
                    MemoryCache.Default.Set( writerssCacheName, newWriters, DateTimeOffset.UtcNow.AddHours( 1 ) );
                }

                return newWriters;
            }

            return writers;
        }

        /// <summary>
        /// Builds the response from the configured exclusions only, without contacting the agent.
        /// </summary>
        public GetVssWritersResponse GetExcludedWriters( IAgent agent )
        {
            var excludedWriters = agent.Configuration.OfTransfer.Get().ExcludedWriterIds;

            return new GetVssWritersResponse()
            {
                Writers = new Collection<VssWriter>( excludedWriters.Select( y => new VssWriter() { WriterId = y.Id, WriterName = y.Name } ).ToList() )
            };
        }

        /// <summary>
        /// The writer is added only when it is not already excluded, so repeated calls leave a
        /// single entry.
        /// </summary>
        public void ExcludeWriterForAgent( IAgent agent, ExcludedWriter writer )
        {
            var transferConfigurator = agent.Configuration.OfTransfer;

            if ( transferConfigurator.Get().ExcludedWriterIds.Contains( writer ) == false )
            {
                agent.Configuration.OfTransfer.Change( configuration => configuration.ExcludedWriterIds.Add( writer ), true );
            }
        }

        /// <summary>
        /// Removal happens only when the writer is present, which avoids writing unchanged
        /// configuration.
        /// </summary>
        public void IncludeWriterForAgent( IAgent agent, ExcludedWriter writer )
        {
            var transferConfigurator = agent.Configuration.OfTransfer;

            if ( transferConfigurator.Get().ExcludedWriterIds.Contains( writer ) )
            {
                agent.Configuration.OfTransfer.Change( configuration => configuration.ExcludedWriterIds.Remove( writer ), true );
            }
        }

        /// <summary>
        /// Every agent whose repository id is Guid.Empty is assigned the given repository.
        /// </summary>
        public void AddRepositoryToUnassignedAgents( IRepository repository )
        {
            foreach ( var agent in SelectAgentsForRepository( Guid.Empty ) )
            {
                agent.Configuration.OfProtection.Change( config => config.StorageConfiguration.RepositoryId = repository.Id, true );
                _logger.Info( "Added repository '{0}' to agent '{1}'", repository.Name, agent.DisplayName );
            }
        }

        /// <summary>
        /// The query is lazy and parallel, so GetInfo runs when the caller enumerates it and the
        /// result order is not fixed.
        /// </summary>
        public IEnumerable<AgentInfo> GetAgentInfos()
        {
            return AgentsProvider.AllAgents.Values.AsParallel().Select( x => x.GetInfo() );
        }

        [SuppressMessage( "Microsoft.Design", "CA1002:DoNotExposeGenericLists", Justification = "Required by serialization" )]
        public void AddAgents( ICollection<IAgent> agentsCollection )
        {
            foreach ( var agent in agentsCollection )
            {
                _agentsStorage.Add( agent );
                _agentsServiceEventsRaiser.OnAgentAdded( agent );
            }
        }

        /// <summary>
        /// The agent is removed from storage first and the deleted event is raised afterwards.
        /// </summary>
        public void Remove( IAgent agent )
        {
            _agentsStorage.Remove( agent );
            _agentsServiceEventsRaiser.OnAgentDeleted( new AgentEventArgs( agent ) );
        }

        /// <summary>
        /// Stores the agent, raises the added event and optionally the added-to-protection
        /// notification, then records the agent's display name in its repository. Without a
        /// repository it waits for an active create-repository job and uses that job's repository
        /// once it succeeds; if no such job is running, nothing more happens.
        /// </summary>
        public void AddAgent( IAgent agent, bool generateAgentAddedEvent )
        {
            _agentsStorage.Add( agent );
            _agentsServiceEventsRaiser.OnAgentAdded( agent );

            if ( generateAgentAddedEvent )
            {
                Notify<AgentAddedToProtectionEvent>( agent.Id );
            }

            if ( agent.Repository == null )
            {
                var createRepositoryJob = _backgroundJobsProvider.ActiveJobs.FirstOrDefault( job => job is ICreateRepositoryJob );

                if ( createRepositoryJob != null )
                {
                    createRepositoryJob.Ended += ( sender, args ) =>
                    {
                        // Only a successful job supplies a repository; on any other status the
                        // agent keeps no repository.
                        if ( createRepositoryJob.Status == JobStatus.Successful )
                        {
                            var repositoryId = ( (IRepositoryJob)createRepositoryJob ).RepositoryId;

                            agent.Configuration.OfProtection.Change( settings => settings.StorageConfiguration.RepositoryId = repositoryId, true );

                            TriggerAgentRepositoryDisplayName( agent );
                        }
                    };
                }
            }
            else
            {
                TriggerAgentRepositoryDisplayName( agent );
            }
        }

        /// <summary>
        /// Resolves the repository without allowing old recovery points to be deleted.
        /// </summary>
        public Guid GetRealRepositoryId( Guid agentId, Guid repositoryId )
        {
            return GetRealRepositoryId( agentId, repositoryId, false );
        }

        /// <summary>
        /// Keeps an agent on the repository that already holds its recovery points unless deletion
        /// was requested. For example, points in A with a request for B return A and raise the
        /// repository-changed event, while a request for A returns A quietly. Data proxy
        /// repositories are never kept this way.
        /// </summary>
        public Guid GetRealRepositoryId( Guid agentId, Guid repositoryId, bool deleteOldRecoveryPoints )
        {
            var agentRepository = _agentRecoveryPointsProvider.GetAgentRepository( agentId );
            if ( agentRepository != null && deleteOldRecoveryPoints == false )
            {
                if ( agentRepository.Id != repositoryId && agentRepository.RepositoryType != RepositoryType.DataProxyRepository )
                {
                    _eventGenerator.GenerateEvent<AgentRepositoryChangedEvent, ProtectionEventDetailsInfo>( new ProtectionEventDetailsInfo( agentId ) );
                    return agentRepository.Id;
                }
            }

            return repositoryId;
        }

        /// <summary>
        /// Connects with only the host URI and credentials and returns the id the machine reports.
        /// </summary>
        public Guid VerifyConnect( AgentDescriptor agentDescriptor )
        {
            var agentClient = _agentClientFactory.Create( agentDescriptor.HostUri, agentDescriptor.Credentials );
            return agentClient.VerifyConnect( _servicesContainer.ShutdownCancellationToken );
        }

        /// <summary>
        /// Writes four lists built from separate enumerations of the same agent dictionary.
        /// RestoreConfiguration pairs entries by index, so position i in every list must describe
        /// the same agent.
        /// </summary>
        public void SaveConfiguration( IServicesConfigurationBackupContainer servicesConfigurationBackupContainer )
        {
            var serviceConfigurationBackup = new AgentsServiceConfigurationBackup();
            serviceConfigurationBackup.AgentProtectionSettingsCollection.AddRange( AgentsProvider.AllKnownAgents.Values.Select( agent => agent.Configuration.ProtectionSettings.Get() ) );
            serviceConfigurationBackup.AgentProtectionConfigurationCollection.AddRange( AgentsProvider.AllKnownAgents.Values.Select( agent => agent.Configuration.OfProtection.Get() ) );
            serviceConfigurationBackup.AgentExportConfigurationCollection.AddRange( AgentsProvider.AllKnownAgents.Values.Select( agent => agent.Configuration.OfExport.Get() ) );
            serviceConfigurationBackup.AgentIdsCollection.AddRange( AgentsProvider.AllKnownAgents.Values.Select( agent => agent.Id ) );
            servicesConfigurationBackupContainer.WriteConfiguration( serviceConfigurationBackup );
        }

        /// <summary>
        /// Replaces all current agents with the backed-up ones. It removes the current agents'
        /// client certificates, deletes their stored settings, clears storage, writes the backup's
        /// settings, reloads agents from them and finally tries to repair pairing.
        /// </summary>
        public void RestoreConfiguration( IServicesConfigurationBackupContainer servicesConfigurationBackupContainer )
        {
            var serviceConfigurationBackup = servicesConfigurationBackupContainer.ReadConfiguration<AgentsServiceConfigurationBackup>();

            // delete all previously created certificates
            foreach ( var agent in AgentsProvider.AllKnownAgents.Values )
            {
                // Agents without a client certificate thumbprint are skipped; there is no
                // certificate to remove for them.
                var thumbprint = agent.ClientCertificateThumbprint;
                if ( thumbprint == null )
                {
                    _logger.Debug( "Agent '{0}' has not got a client certificate thumbprint.", agent.DisplayName );
                    continue;
                }

                _certificateService.RemoveCertificateByThumbprint( thumbprint );
            }

            // remove all keeping settings
            foreach ( var agent in AgentsProvider.AllKnownAgents.Values )
            {
                agent.Configuration.ProtectionSettings.Delete();
                // Deletes the settings entry keyed by the agent id; the protection settings
                // themselves were deleted on the line above.
                _agentsConfigurationService.DeleteSingleSetting( agent.Id.ToString() );
            }

            _agentsStorage.ClearAgents();

            // restore all agents
            for ( int i = 0; i < serviceConfigurationBackup.AgentIdsCollection.Count; i++ )
            {
                var agentId = serviceConfigurationBackup.AgentIdsCollection[i].ToString();
                _agentsConfigurationService.WriteSingleSetting( agentId, serviceConfigurationBackup.AgentProtectionSettingsCollection[i] );
                // The protection configuration is stored under the agent id combined with the
                // configuration's runtime type name. The export configuration below uses the fixed
                // name "VirtualStandby".
                _agentsConfigurationService.WriteSingleSetting( Path.Combine( agentId, serviceConfigurationBackup.AgentProtectionConfigurationCollection[i].GetType().Name ), serviceConfigurationBackup.AgentProtectionConfigurationCollection[i] );
                // Export configuration is written only when the backup carries that list; the
                // other sections are written in every case.
                if ( serviceConfigurationBackup.AgentExportConfigurationCollection != null )
                {
                    _agentsConfigurationService.WriteSingleSetting( Path.Combine( agentId, "VirtualStandby" ), serviceConfigurationBackup.AgentExportConfigurationCollection[i] );
                }
            }

            // Agents are rebuilt from the settings just written, so they carry the restored state.
            _agentsStorage.LoadAgents( LoadAllAgents() );

            // Only the restored agent ids are checked for repair.
            TryToRepairProtectedAgents( serviceConfigurationBackup.AgentIdsCollection );
        }

        /// <summary>
        /// Each protected agent rebuilds its client from the factory. The foreach casts every value
        /// to ProtectedAgent.
        /// </summary>
        public void RebuildProtectedAgentsClients()
        {
            foreach ( ProtectedAgent protectedAgent in AgentsProvider.ProtectedAgents.Values )
            {
                protectedAgent.ReloadAgentClientHost( _agentClientFactory );
            }
        }

        /// <summary>
        /// Rejects a selection that splits a metadata volume group. Each selected protection group
        /// must contain either all of a group's volumes or none of them, compared by GUID name. For
        /// a group {C,D}, a selection {C} leaves 1 volume, which is neither 0 nor 2, so it throws;
        /// {E} leaves 2 and passes.
        /// </summary>
        public void ValidateVolumeGroups( AddAgentRequest addAgentRequest )
        {
            var agentMetadataVolumeGroups = GetAgentVolumeGroupsAvailableForProtection( addAgentRequest.Descriptor );

            var selectedProtectionGroups = addAgentRequest.AgentProtectionConfiguration.ProtectionGroups;

            foreach ( var agentMetadataVolumeGroup in agentMetadataVolumeGroups )
            {
                var agentVolumeNames = agentMetadataVolumeGroup.Volumes.Select( y => y.Name.GuidName ).ToList();
                foreach ( var selectedGroup in selectedProtectionGroups )
                {
                    int groupVolumesCount = agentVolumeNames.Except( selectedGroup.VolumeNames.Select( x => x.GuidName ) ).Count();
                    if ( groupVolumesCount != 0 && groupVolumesCount != agentVolumeNames.Count )
                    {
                        throw new InvalidOperationException(
                            SafeFormatter.Format( AgentsLocalization.Culture, AgentsLocalization.AllVolumesFromGroupShouldBeProtected, addAgentRequest.Descriptor.DisplayName ) );
                    }
                }
            }
        }

        /// <summary>
        /// Removes the failover agent first so that storage never holds two agents with the same
        /// id, then builds a protected agent from the failover agent's stored settings and
        /// configuration. The failover agent is told to convert only after the new agent has been
        /// added and the converted event raised.
        /// </summary>
        public void ConvertFailoverToProtected( IFailoverAgent failoverAgent )
        {
            _logger.Debug( "Converting a failover agent '{0}' to a protected agent", failoverAgent.Id );

            Remove( failoverAgent );

            var protectionSettings = failoverAgent.Configuration.ProtectionSettings.Get();
            // An Unknown type means CreateAndConfigureAgent skips none of the ESX, Hv or VSphere
            // branches, so Oracle writer exclusion is attempted against the machine.
            protectionSettings.AgentType = AgentType.Unknown; //We don't know anything about that agent type!

            var agentProtectionConfiguration = failoverAgent.Configuration.OfProtection.Get();
            var protectedAgent = (IProtectedAgent)CreateAndConfigureAgent( failoverAgent.Id,
                protectionSettings, agentProtectionConfiguration, failoverAgent.Configuration.OfTransfer.Get().IsTransferEncrypted, failoverAgent.LastKnownVersion );

            AddAgent( protectedAgent, true );

            _agentsServiceEventsRaiser.OnAgentConverted( protectedAgent );

            failoverAgent.ConvertToProtected();

            _logger.Info( "Failover agent '{0}' converted to a protected agent", failoverAgent.Id );
        }

        /// <summary>
        /// Any failure is logged at trace level and default AgentFeatures is returned, so callers
        /// cannot tell a failure from an agent reporting no features.
        /// </summary>
        [SuppressMessage( "Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Need all for sure" )]
        public AgentFeatures GetAgentFeatures( AgentDescriptor agentDescriptor )
        {
            try
            {
                var client = _agentClientFactory.Create( agentDescriptor );
                return client.GetAgentFeatures();
            }
            catch ( Exception ex )
            {
                _logger.TraceException( ex, "Could not get agent features for '{0}'", agentDescriptor.HostName );
            }
            return default( AgentFeatures );
        }

        /// <summary>
        /// Looks in AllAgents rather than AllKnownAgents and returns null when the id is not found
        /// there.
        /// </summary>
        public AgentDetailsInfo GetAgentDetailsInfo( Guid agentId )
        {
            IAgent agent;
            if ( AgentsProvider.AllAgents.TryGetValue( agentId, out agent ) )
            {
                return GetAgentDetailsInfoInternal( agent );
            }
            return null;
        }

        public AgentDetailsInfo GetAgentDetailsInfo( IAgent agent )
        {
            return GetAgentDetailsInfoInternal( agent );
        }

        /// <summary>
        /// Validation and the repository and replica renames run only when the display name changes
        /// by more than letter case. The descriptor is replaced in every case. Unlike
        /// ChangeAgentDisplayName, this raises no event and does not touch the info cache.
        /// </summary>
        public void ChangeAgentDescriptor( Guid agentId, AgentDescriptor agentDescriptor )
        {
            IAgent agent = AgentsProvider.AllKnownAgents[agentId];

            if ( !agentDescriptor.DisplayName.Equals( agent.DisplayName, StringComparison.OrdinalIgnoreCase ) )
            {
                _agentsValidationHelper.ValidateAgentDisplayName( agent.Id, agentDescriptor.DisplayName );
                UpdateAgentRepositoryDisplayName( agent, agentDescriptor.DisplayName );
                ChangeReplicatedAgentDisplayName( agent, agentDescriptor.DisplayName );
            }

            agent.Descriptor = agentDescriptor;
        }

        /// <summary>
        /// When a recovery-points-only agent has this id, it deletes its own data with both flags
        /// false and is then removed from storage. CreateAgent calls this so that a real agent
        /// replaces it.
        /// </summary>
        public void RemoveRecoveryPointsOnlyAgentConfig( Guid agentId )
        {
            if ( AgentsProvider.RecoveryPointsOnlyAgents.Keys.Contains( agentId ) )
            {
                var recoveryPointOnlyagent = AgentsProvider.RecoveryPointsOnlyAgents[agentId];
                recoveryPointOnlyagent.Delete( false, false );
                Remove( recoveryPointOnlyagent );
            }
        }

        public void ValidateSelfProtectRestriction( StringCollection agentsIdentifiers )
        {
            _agentsValidationHelper.ValidateSelfProtectRestriction( agentsIdentifiers );
        }

        /// <summary>
        /// When the repository may be changed, a replication-only DVM repository is refused for
        /// every agent type except process servers. Ids that are not DVM repositories skip the
        /// check, and so does the whole call when abilityToChangeRepository is false.
        /// </summary>
        public void SetStorageConfiguration( Guid agentId, AgentProtectionStorageConfiguration storageConfiguration, bool abilityToChangeRepository )
        {
            IAgent agent = AgentsProvider.AllKnownAgents[agentId];

            if ( abilityToChangeRepository )
            {
                IDvmRepository repository;
                if ( _repositoriesProvider.DvmRepositories.TryGetValue( storageConfiguration.RepositoryId, out repository ) )
                {
                    if ( repository.IsReplicationOnly && agent.AgentType != AgentType.ProcesServer )
                    {
                        string message = SafeFormatter.Format( AgentsLocalization.Culture, AgentsLocalization.ReplicationOnlyRepositoryCouldnotbeUsedForProtectionMessage, repository.Name );
                        throw new ReplicationOnlyRepositoryException( message );
                    }
                }
            }

            agent.Configuration.OfProtection.SetOrUpdateStorageConfiguration( storageConfiguration, abilityToChangeRepository );
        }
        protected override void Dispose( bool disposing )
        {
            base.Dispose( disposing );
        }



        /// <summary>
        /// Runs once after startup when the core settings flag asks for a repair. The flag is
        /// cleared in finally, so a failed repair is not retried on the next start. The first agent
        /// that throws stops the loop for the remaining agents.
        /// </summary>
        [SuppressMessage( "Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "I need to catch all exception types here" )]
        private void RepairAgentsIfNeeded()
        {
            var doNeedToRepairAgents = _coreSettingsService.ReadConfiguration().RepairAgentsAfterCertificatesUpgrade;

            if ( doNeedToRepairAgents == false )
            {
                return;
            }

            var protectedAgents = _agentsStorage.ProtectedAgents.Values.ToList();

            try
            {
                _logger.Debug( "Trying to repair agents after certificates upgrade...", protectedAgents.Count );
                protectedAgents.ForEach( agent => agent.Repair( agent.Descriptor ) );
                _logger.Debug( "Agents successfully repaired." );
            }
            catch (Exception ex)
            {
                _logger.WarnException( ex, "Failed to repair agents." );
            }
            finally
            {
                var coreSettings = _coreSettingsService.ReadConfiguration();
                coreSettings.RepairAgentsAfterCertificatesUpgrade = false;
                _coreSettingsService.WriteConfiguration(coreSettings);
            }
        }

        /// <summary>
        /// Builds an agent that only represents existing recovery points. Unlike CreateAgent, it is
        /// added to storage here, with no connection to a machine and no events raised.
        /// </summary>
        private IAgent CreateRecoveryPointsAgent( AddRecoveryPointsAgentRequest addRecoveryPointsAgentRequest )
        {
            var agentRecoveryPointsInfo = addRecoveryPointsAgentRequest.AgentRecoveryPointsInfo;

            var agent = _agentFactory.Create( agentRecoveryPointsInfo );

            _agentsStorage.Add( agent );

            var recoveryPointsOnlySettings = new AgentRecoveryPointsInfoSettings
            {
                NewestDateTimestamp = agentRecoveryPointsInfo.NewestDateTimestamp,
                ProtectedDataBytes = agentRecoveryPointsInfo.ProtectedDataBytes,
                IsEncryptedByRepository = agentRecoveryPointsInfo.IsEncryptedByRepository,
                AgentDisplayName = agentRecoveryPointsInfo.AgentDisplayName,
                RecoveryPointCount = agentRecoveryPointsInfo.RecoveryPointCount,
                IsEC2Instance = agentRecoveryPointsInfo.IsEC2Instance,
                OldestDateTimestamp = agentRecoveryPointsInfo.OldestDateTimestamp
            };

            // Primary and secondary repository details are copied only when present; otherwise
            // those settings fields stay unset.
            if ( agentRecoveryPointsInfo.RepositorySummaryInfo != null )
            {
                recoveryPointsOnlySettings.RepositoryId = agentRecoveryPointsInfo.RepositorySummaryInfo.Id;
                recoveryPointsOnlySettings.RepositoryName = agentRecoveryPointsInfo.RepositorySummaryInfo.RepositoryName;
                recoveryPointsOnlySettings.RepositoryType = agentRecoveryPointsInfo.RepositorySummaryInfo.RepositoryType;
            }

            if ( agentRecoveryPointsInfo.SecondaryRepositorySummaryInfo != null )
            {
                recoveryPointsOnlySettings.SecondaryRepositoryId = agentRecoveryPointsInfo.SecondaryRepositorySummaryInfo.Id;
                recoveryPointsOnlySettings.SecondaryRepositoryName = agentRecoveryPointsInfo.SecondaryRepositorySummaryInfo.RepositoryName;
                recoveryPointsOnlySettings.SecondaryRepositoryType = agentRecoveryPointsInfo.SecondaryRepositorySummaryInfo.RepositoryType;
            }

            // The protection settings carry only the display name and agent type, with no host URI
            // or credentials.
            var settings = new AgentProtectionSettings { DisplayName = agentRecoveryPointsInfo.AgentDisplayName, AgentType = agent.AgentType };

            agent.Configuration.ProtectionSettings.Set( settings );
            agent.Configuration.AgentRecoveryPointsInfo.Set( recoveryPointsOnlySettings );

            return agent;
        }

        /// <summary>
        /// Creates the agent with no client certificate, saves its protection settings, and adjusts
        /// and saves its protection configuration. It then writes a fresh transfer configuration
        /// holding the encryption flag, Oracle writer exclusions and the direct-to-target decision.
        /// </summary>
        private IAgent CreateAndConfigureAgent( Guid agentId, AgentProtectionSettings agentProtectionSettings, AgentProtectionConfiguration agentProtectionConfiguration, bool isTransferEncrypted, Version agentVersion )
        {
            var agent = _agentFactory.Create( agentId, agentProtectionSettings, null );

            agent.Configuration.ProtectionSettings.Set( agentProtectionSettings );
            agent.Configuration.OfProtection.AdjustAndSet( agentProtectionConfiguration );

            var agentTransferConfiguration = new AgentTransferConfiguration() { IsTransferEncrypted = isTransferEncrypted };

            if ( agent.AgentType != AgentType.EsxServer &&
                 agent.AgentType != AgentType.EsxVirtualMachine &&
                 agent.AgentType != AgentType.Hv &&
                 agent.AgentType != AgentType.RecoveryPointsOnly &&
                 agent.AgentType != AgentType.VSphere)
            {
                // This contacts the machine through GetWriters, which is why agent types that are
                // not reached as a single machine skip it.
                ExcludeOracleVssWrites( agent, ref agentTransferConfiguration );
            }

            if ( agent.AgentType == AgentType.EsxServer || agent.AgentType == AgentType.EsxVirtualMachine ||
                 ( agentVersion != null && agentVersion < MinimalDirectToTagetVersion && agentVersion != DebugVersion ) )
            {
                agentTransferConfiguration.EnableDirectToTargetTransfer = false;
            }

            agent.Configuration.OfTransfer.Set( agentTransferConfiguration );
            return agent;
        }

        /// <summary>
        /// Adds every writer reported with the Oracle VSS writer id to the exclusion list, unless a
        /// writer with the same name is already there, compared ignoring case. No exclusions are
        /// added when the agent returns no writers.
        /// </summary>
        private void ExcludeOracleVssWrites( IAgent agent, ref AgentTransferConfiguration agentTransferConfiguration )
        {
            var writers = GetWriters( agent );

            if ( writers != null && writers.Writers != null )
            {
                var oracleVssWriters = writers.Writers.Where( writer => writer.WriterId == AgentTransferConfiguration.OracleVssWriterId );

                foreach ( var writer in oracleVssWriters )
                {
                    if ( agentTransferConfiguration.ExcludedWriterIds.Any( x => string.Equals( x.Name, writer.WriterName, StringComparison.OrdinalIgnoreCase ) ) == false )
                    {
                        agentTransferConfiguration.ExcludedWriterIds.Add( new ExcludedWriter()
                        {
                            Id = writer.WriterId,
                            Name = writer.WriterName
                        } );
                    }
                }
            }
        }

        /// <summary>
        /// Storage arrays get their details unchanged. Other agents add protectable volumes and
        /// volume groups computed from cached metadata; when that metadata is null both lists are
        /// empty.
        /// </summary>
        private AgentDetailsInfo GetAgentDetailsInfoInternal( IAgent agent )
        {
            AgentDetailsInfo agentDetailsInfo = agent.GetDetails();

            if ( agent.AgentType != AgentType.StorageArray )
            {
                var agentMetadata = agent.GetCachedMetadata( false );
                agentDetailsInfo.VolumesAvailableForProtection = GetAgentVolumesAvailableForProtection( agentMetadata, agent.Descriptor );
                agentDetailsInfo.VolumeGroups = GetAgentVolumeGroupsAvailableForProtection( agentMetadata, agent.Descriptor, agent.IsVolumeGroupingEnabled );
            }

            return agentDetailsInfo;
        }

        /// <summary>
        /// Matches selected volume names to the metadata volumes by display name and throws when
        /// any of them is flagged as containing a repository.
        /// </summary>
        private static void ValidateSelectedVolumesAreNotInConflictWithAnyRepository( AddAgentRequest addAgentRequest, VolumesCollection agentVolumes )
        {
            var selectedVolumeNames = addAgentRequest.AgentProtectionConfiguration.ProtectionGroups.SelectMany( x => x.VolumeNames ).Select( y => y.DisplayName );

            var selectedVolumes = agentVolumes.Where( x => selectedVolumeNames.Contains( x.DisplayName ) ).ToList();

            if ( selectedVolumes.Any( x => x.ContainsRepository ) )
            {
                throw OnProtectingVolumesWithRepositories( selectedVolumes.Where( x => x.ContainsRepository ) );
            }
        }

        /// <summary>
        /// Returns the exception instead of throwing it, so callers write "throw". The message is
        /// the localized text, a new line and "- " followed by the comma-joined names, for example
        /// "- C:,D:".
        /// </summary>
        private static InvalidOperationException OnProtectingVolumesWithRepositories( IEnumerable<Volume> volumesContainingCoreRepositories )
        {
            var message = AgentsLocalization.CannotProtectVolumesWithRepositoryFiles;
            var volumeLettersToDisplay = String.Join( ",", volumesContainingCoreRepositories.Select( x => x.DisplayName ) );
            var volumesDetails = Environment.NewLine + SafeFormatter.Format( AgentsLocalization.Culture, "- {0}", volumeLettersToDisplay );
            message += volumesDetails;

            return new InvalidOperationException( message );
        }

        /// <summary>
        /// Shared by both save paths of ChangePort. It updates the persisted settings and the
        /// descriptor, then rebuilds the client for every type except process servers by casting to
        /// ProtectedAgent.
        /// </summary>
        private void SaveAgentProtectionSettings( IAgent agent, AgentProtectionSettings settings, Uri uriNew )
        {
            _logger.Debug( "Port number changed to {0}", uriNew.Port );

            settings.HostUri = uriNew;
            agent.Configuration.ProtectionSettings.Set( settings );
            agent.Descriptor.HostUri = uriNew;
            if ( agent.AgentType != AgentType.ProcesServer )
            {
                ( (ProtectedAgent)agent ).ReloadAgentClientHost( _agentClientFactory );
            }
        }

        /// <summary>
        /// Reads every stored settings entry inside a single reader scope, which is closed before
        /// any agent is built. Each key must parse as a Guid. Because the sequence is lazy,
        /// enumerating it again builds new agent instances and raises the loaded events again.
        /// </summary>
        private IEnumerable<IAgent> LoadAllAgents()
        {
            IDictionary<string, AgentProtectionSettings> allSettings;

            using ( var reader = _agentsConfigurationService.GetReader() )
            {
                allSettings = reader.ReadAllSettings<AgentProtectionSettings>();
            }

            var certificate = _certificateService.GetClientCertificate();
            var agents = allSettings.Select( setting => _agentFactory.Create( Guid.Parse( setting.Key ), setting.Value, certificate ) );

            foreach ( var agent in agents )
            {
                // Applies the same version rule as CreateAndConfigureAgent to agents already
                // stored. The change passes false as its second argument.
                if ( agent.LastKnownVersion != null && agent.LastKnownVersion < MinimalDirectToTagetVersion && agent.LastKnownVersion != DebugVersion &&
                     agent.Configuration.OfTransfer.Get().EnableDirectToTargetTransfer )
                {
                    agent.Configuration.OfTransfer.Change( x => x.EnableDirectToTargetTransfer = false, false );
                }

                _agentsServiceEventsRaiser.OnAgentLoaded( new AgentEventArgs( agent ) );
                yield return agent;
            }
        }

        /// <summary>
        /// For each deleted repository id, every agent pointing at it first gets Guid.Empty. If the
        /// agent's recovery points then sit in exactly one repository that still exists and is not
        /// a data proxy, the agent is reassigned there. Points in R2 and R3 give two candidates, so
        /// the agent stays unassigned.
        /// </summary>
        private void DeleteRepositoryHandler( Object repoService, RepositoryEventArgs eventArgs )
        {
            foreach ( var repositoryId in eventArgs.RepositoryIds )
            {
                _logger.Info( "Delete event received for repository Id {0}.", repositoryId );
                foreach ( var protectedAgent in AgentsProvider.AllKnownAgents.Values )
                {
                    if ( protectedAgent.Configuration.OfProtection.Get().StorageConfiguration.RepositoryId == repositoryId )
                    {
                        protectedAgent.Configuration.OfProtection.Change( config => config.StorageConfiguration.RepositoryId = Guid.Empty, true );
                        _logger.Info( "Removed repository id '{0}' from agent '{1}'", repositoryId, protectedAgent.DisplayName );

                        // The ContainsKey check drops repositories that are no longer registered,
                        // so the deleted repository does not count as a candidate.
                        var repositoryIds = _recoveryPointsProvider.QueryRecoveryPoints( protectedAgent.Id, true, false ).Values.Select( x => x.RepositoryId )
                            .Distinct()
                            .Where( x => _repositoriesProvider.AllRepositories.ContainsKey( x ) && _repositoriesProvider.AllRepositories[x].RepositoryType != RepositoryType.DataProxyRepository ).ToList();

                        if ( repositoryIds.Count() == 1 )
                        {
                            var newAgentRepository = repositoryIds.First();

                            protectedAgent.Configuration.OfProtection.Change( config => config.StorageConfiguration.RepositoryId = newAgentRepository, true );
                            _logger.Info( "Repository with id '{0}' has been set for agent '{1}'", newAgentRepository, protectedAgent.DisplayName );
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Only Hyper-V server agents are handled. The cluster agent is looked up by the ClusterId
        /// in the metadata and created only when it is missing, with Hv type, cluster flags, a
        /// fixed HTTPS address template on port 8006 built from the cluster name, and the server's
        /// credentials. It is added without the protection notification and then linked to the
        /// server agent.
        /// </summary>
        private void AddHyperVClusterAgent( IAgent agent, AgentMetadata agentMetadata, AgentProtectionConfiguration agentProtectionConfiguration, bool isTransferEncrypted )
        {
            var hyperVServerAgent = agent as HyperVServerAgent;

            if ( hyperVServerAgent != null )
            {
                Guid clusterAgentId = agentMetadata.HyperVServerMetadata.ClusterId;

                IHyperVClusterAgent hyperVClusteragent;
                if ( !AgentsProvider.HyperVClusterAgents.TryGetValue( clusterAgentId, out hyperVClusteragent ) )
                {
                    var protectionSettings = new AgentProtectionSettings
                    {
                        AgentType = AgentType.Hv,
                        DisplayName = agentMetadata.HyperVServerMetadata.ClusterName,
                        MachineFlags = MachineFlags.IsPartOfCluster | MachineFlags.IsHyperVCluster,
                        HostUri = new Uri( string.Format( CultureInfo.InvariantCulture, "https://{0}:8006/ralridor/api/agent/", agentMetadata.HyperVServerMetadata.ClusterName ) ),
                        Credentials = hyperVServerAgent.Descriptor.Credentials,
                        ProtectionTimestamp = DateTime.UtcNow.ToString( CultureInfo.InvariantCulture )
                    };

                    // Any recovery-points-only agent with the cluster id is removed before the
                    // real cluster agent takes that id.
                    RemoveRecoveryPointsOnlyAgentConfig( clusterAgentId );

                    hyperVClusteragent = (IHyperVClusterAgent)CreateAndConfigureAgent( clusterAgentId, protectionSettings, agentProtectionConfiguration, isTransferEncrypted, agentMetadata.Version );
                    AddAgent( hyperVClusteragent, false );
                }

                hyperVServerAgent.ClusterAgent = hyperVClusteragent;
            }
        }

        /// <summary>
        /// Copies the descriptor fields into new settings and stamps the protection time in UTC
        /// with invariant culture. Certificate fields are filled only when pairing took place.
        /// </summary>
        private static AgentProtectionSettings CreateAgentProtectionSettings( AgentDescriptor agentDescriptor, AgentPairingResponse pairingResponse )
        {
            var protectionSettings = new AgentProtectionSettings
            {
                AgentType = agentDescriptor.AgentType,
                DisplayName = agentDescriptor.DisplayName,
                HostUri = agentDescriptor.HostUri,
                ProtectionTimestamp = DateTime.UtcNow.ToString( CultureInfo.InvariantCulture ),
                MetadataCredentials = GetAgentMetadataCredentials( agentDescriptor ),
                Credentials = agentDescriptor.Credentials,
                IsCluster = agentDescriptor.AgentType == AgentType.ClusterType,
                MachineFlags = agentDescriptor.MachineFlags
            };

            if ( pairingResponse != null )
            {
                protectionSettings.ServerCertificateThumbprint = pairingResponse.AgentPairingResult.ServerCertificateThumbprint;
                protectionSettings.ClientCertificate = pairingResponse.AgentPairingResult.SerializedClientCertificate;
                protectionSettings.ClientCertificateThumbprint = pairingResponse.AgentClientCertificateThumbprint;
            }
            return protectionSettings;
        }

        /// <summary>
        /// Explicit metadata credentials are returned unchanged. Otherwise the descriptor's
        /// credentials become the defaults, and with null credentials an empty BaseCredentials is
        /// used.
        /// </summary>
        [SuppressMessage( "Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "I want all." )]
        private static MetadataCredentials GetAgentMetadataCredentials( AgentDescriptor agentDescriptor )
        {
            if ( agentDescriptor.MetadataCredentials != null )
            {
                return agentDescriptor.MetadataCredentials;
            }

            var metadataCredentials = new MetadataCredentials() { DefaultCredentials = new BaseCredentials() };
            if ( agentDescriptor.Credentials != null )
            {
                metadataCredentials.DefaultCredentials.UserName = agentDescriptor.Credentials.UserName;
                metadataCredentials.DefaultCredentials.PasswordDecrypted = agentDescriptor.Credentials.PasswordDecrypted;
            }
            return metadataCredentials;
        }

        /// <summary>
        /// Raises a protection event of the given type for a single agent id.
        /// </summary>
        private void Notify<TEvent>( Guid agentId ) where TEvent : EventBase<ProtectionEventDetailsInfo>, new()
        {
            _eventGenerator.GenerateEvent<TEvent, ProtectionEventDetailsInfo>( new ProtectionEventDetailsInfo( agentId ) );
        }

        /// <summary>
        /// Computes the protectable volume names first. A default group replaces any given groups;
        /// when there are no volumes the group list is empty. The deploy option overwrites the
        /// first group's volumes, and First throws when there are no groups. Groups without a
        /// schedule get one from the factory, and finally the repository id is resolved.
        /// </summary>
        private void FillAgentProtectionConfiguration( AgentProtectionConfiguration protectionConfiguration, AgentDescriptor agentDescriptor,
            AgentMetadata agentMetadata, bool addDefaultProtectionGroup, bool fillVolumeNamesForDeploy, bool deleteOldRecoveryPoints )
        {
            var volumeNames = new AgentVolumeCollection( GetAgentVolumesAvailableForProtection( agentMetadata, agentDescriptor ).Select( volume => new AgentVolume( volume.Name ) ) );

            if ( addDefaultProtectionGroup )
            {
                var protectionGroups = new AgentProtectionGroupConfigurationCollection();
                if ( volumeNames.Any() )
                {
                    protectionGroups.Add( new AgentProtectionGroupConfiguration
                    {
                        VolumeNames = volumeNames,
                        TransferScheduleConfiguration = _versionLimitationManager.DefaultTransferSchedule
                    } );
                }
                protectionConfiguration.ProtectionGroups = protectionGroups;
            }

            if ( fillVolumeNamesForDeploy )
            {
                protectionConfiguration.ProtectionGroups.First().VolumeNames = volumeNames;
            }

            protectionConfiguration.ProtectionGroups
                .ForEach( pg => pg.TransferScheduleConfiguration = pg.TransferScheduleConfiguration ??
                                                                   TransferScheduleConfigurationFactory.Create( false ) );

            protectionConfiguration.StorageConfiguration.RepositoryId = GetRealRepositoryId( agentDescriptor.Id, protectionConfiguration.StorageConfiguration.RepositoryId, deleteOldRecoveryPoints );
        }

        /// <summary>
        /// Only DVM repositories are updated. It scans the root subdirectories for "agent" metadata
        /// with this agent's id, rewrites its display name and stops at the first match; if none
        /// matches, nothing is written.
        /// </summary>
        private static void UpdateAgentRepositoryDisplayName( IAgent agent, string newName )
        {
            var dvmRepository = agent.Repository as IDvmRepository;
            if ( dvmRepository != null )
            {
                foreach ( var agentDirectory in dvmRepository.FileSystem.GetRootDirectory().Subdirectories )
                {
                    var agentAssociation = agentDirectory.ReadCustomMetadata<AgentAssociation>( "agent" );
                    if ( agentAssociation != null && agentAssociation.AgentId == agent.Id )
                    {
                        agentAssociation.AgentDisplayName = newName;
                        agentDirectory.WriteCustomMetadata( "agent", agentAssociation );
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// If any slave core replicates the agent, only the first one found is renamed and the
        /// method returns without touching master cores. Otherwise the agent is renamed on every
        /// working master core that holds it. Except removes the null results of FirstOrDefault.
        /// </summary>
        private void ChangeReplicatedAgentDisplayName( IAgent agent, string newDisplayName )
        {
            var replicatedSlaveAgents = _remoteCoresProvider.AllSlaveCores.Values.Select(
                    c => c.ReplicatedAgents.FirstOrDefault( a => a.Id == agent.Id ) ).Except( new[] { (IRemoteReplicatedSlaveAgent)null } );

            foreach ( var replicatedSlaveAgent in replicatedSlaveAgents )
            {
                replicatedSlaveAgent.DisplayName = newDisplayName;

                return;
            }

            var replicatedMasterAgents = _remoteCoresProvider.WorkingMasterCores.Values.Select(
                    c => c.ReplicatedAgents.FirstOrDefault( a => a.Id == agent.Id ) ).Except( new[] { (IRemoteReplicatedMasterAgent)null } );

            foreach ( var replicatedMasterAgent in replicatedMasterAgents )
            {
                replicatedMasterAgent.DisplayName = newDisplayName;
            }
        }

        /// <summary>
        /// Forwards cache updates only for protected agents, with the service host's shutdown
        /// token.
        /// </summary>
        private void MetadataCacheUpdatedHandler( object sender, MetadataCacheServiceEventArgs e )
        {
            var protectedAgent = e.Agent as IProtectedAgent;

            if ( protectedAgent != null )
            {
                protectedAgent.ProcessMetadataCacheUpdate( _servicesContainer.ShutdownCancellationToken );
            }
        }

        /// <summary>
        /// Guid.Empty selects agents that have no repository. The filter is lazy and reads each
        /// agent's protection configuration when enumerated.
        /// </summary>
        private IEnumerable<IAgent> SelectAgentsForRepository( Guid repositoryId )
        {
            return AgentsProvider.AllKnownAgents.Values.Where( agent => agent.Configuration.OfProtection.Get().StorageConfiguration.RepositoryId == repositoryId );
        }

        /// <summary>
        /// Checks the given agents in parallel, at most one per processor. Each agent is probed
        /// first, then repaired only when it reports pairing settings with an empty core client
        /// certificate thumbprint. A failure is logged and does not stop the other agents.
        /// </summary>
        [SuppressMessage( "Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Should not throw here" )]
        private void TryToRepairProtectedAgents( IEnumerable<Guid> agentIds )
        {
            var options = new ParallelOptions()
            {
                MaxDegreeOfParallelism = Environment.ProcessorCount
            };

            Parallel.ForEach( _agentsStorage.ProtectedAgents.Where( x => agentIds.Contains( x.Key ) ), options, agent =>
            {
                try
                {
                    UpdateAgentStatus( agent.Value );

                    var client = _agentClientFactory.Create( agent.Value.Descriptor );
                    var pairingSettings = client.GetPairingSettings();

                    if ( pairingSettings != null && string.IsNullOrEmpty( pairingSettings.CoreClientCertificateThumbprint ) )
                    {
                        _logger.Debug( "Trying to repair agent '{0}'...", agent.Value.DisplayName );
                        agent.Value.Repair( agent.Value.Descriptor );
                        NotifyRepairPairing( agent.Key );
                    }
                }
                catch ( Exception ex )
                {
                    _logger.WarnException( ex, "Unable to repair agent {0}", agent.Key );
                }
            } );
        }

        /// <summary>
        /// Probes the connection so the agent's status is refreshed; every exception is swallowed.
        /// </summary>
        [SuppressMessage( "Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Should not throw here" )]
        private static void UpdateAgentStatus( IProtectedAgent agent )
        {
            try
            {
                agent.VerifyConnect();
            }
            catch ( Exception )
            {
            }
        }

        /// <summary>
        /// A Hyper-V cluster agent with the same host URI takes precedence over the descriptor id.
        /// Otherwise the protected agent with that id is returned.
        /// </summary>
        private IProtectedAgent GetProtectedAgent( AgentDescriptor agentDescriptor )
        {
            var clusterAgent = AgentsProvider.HyperVClusterAgents.Values.FirstOrDefault(
               agent => agent.Descriptor.HostUri == agentDescriptor.HostUri );

            if ( clusterAgent != null )
            {
                return clusterAgent;

            }

            return AgentsProvider.ProtectedAgents[agentDescriptor.Id];
        }

        /// <summary>
        /// Writes the display name at once when the repository is unlocked. Otherwise it subscribes
        /// a handler that writes it on the first unlock and then unsubscribes itself; the handler
        /// variable is declared first so the lambda can refer to it.
        /// </summary>
        private static void TriggerAgentRepositoryDisplayName( IAgent agent )
        {
            if ( agent.Repository.Status == RepositoryStatus.Unlocked )
            {
                UpdateAgentRepositoryDisplayName( agent, agent.DisplayName );
            }
            else
            {
                EventHandler<RepositoryStatusChangedEventArgs> statusChangedHandler = null;
                statusChangedHandler = ( sender, args ) =>
                {
                    var repository = (IRepository)sender;

                    if ( repository.Status == RepositoryStatus.Unlocked )
                    {
                        UpdateAgentRepositoryDisplayName( agent, agent.DisplayName );
                        repository.RepositoryStatusChanged -= statusChangedHandler;
                    }
                };

                agent.Repository.RepositoryStatusChanged += statusChangedHandler;
            }
        }

        /// <summary>
        /// Produces keys such as "AgentWriters_" followed by the agent GUID, one cache entry per
        /// agent.
        /// </summary>
        private static string GetWritersCacheName( Guid agentId )
        {
            return string.Format( CultureInfo.InvariantCulture, @"AgentWriters_{0}", agentId );
        }

        /// <summary>
        /// Gives the descriptor new AgentCredentials copied from the ESX server's user name and
        /// password, and returns the same descriptor instance.
        /// </summary>
        private static AgentDescriptor UpdateVirtMachineDescriptor( AgentDescriptor virtMachineDescriptor, BaseCredentials esxServerCredentials )
        {
            virtMachineDescriptor.Credentials = new AgentCredentials() { UserName = esxServerCredentials.UserName, PasswordDecrypted = esxServerCredentials.PasswordDecrypted };
            return virtMachineDescriptor;
        }
    }
}
