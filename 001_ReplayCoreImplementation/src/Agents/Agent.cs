/*
 * Abstract base for one protected machine, identified by a Guid, that gathers configuration,
 * repository lookups, cached metadata, license state, replication cores and background jobs into
 * the info, summary, details, dashboard and export-status objects that callers read. Initialize
 * must run before almost anything else: it creates the configuration controller that nearly every
 * member reads, and it subscribes to settings, storage and metadata change events. Those events
 * refresh or clear the lazily cached settings fields, and Dispose removes the handlers again. The
 * full AgentInfo is built once through the agent cache service and then patched with live status,
 * replication and connection-error data on every read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Replay.Common.Contracts.Exceptions;
using Replay.Common.Contracts.Metadata;
using Replay.Common.Contracts.Metadata.Cluster;
using Replay.Common.Contracts.Metadata.Exchange;
using Replay.Common.Contracts.Metadata.Sql;
using Replay.Common.Contracts.Metadata.Storage;
using Replay.Common.Contracts.WmiApi.Environment;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.Agents.Cache;
using Replay.Core.Contracts.Agents.Configuration;
using Replay.Core.Contracts.Agents.Jobs;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.Configuring;
using Replay.Core.Contracts.Diagnostics;
using Replay.Core.Contracts.Events;
using Replay.Core.Contracts.Events.EventDefinitions.Protection.Machines;
using Replay.Core.Contracts.Export;
using Replay.Core.Contracts.Foglight;
using Replay.Core.Contracts.Licensing;
using Replay.Core.Contracts.Metadata.Cache;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Contracts.Repositories;
using Replay.Core.Contracts.Replication;
using Replay.Core.Contracts.Replication.Status;
using Replay.Core.Contracts.Rollup;
using Replay.Core.Contracts.StatusSummary;
using Replay.Core.Contracts.Transfer;
using Replay.Core.Contracts.Utilities;
using Replay.Core.Implementation.Agents.Configuration;
using Replay.Core.Implementation.Diagnostics;
using Replay.Core.Implementation.StatusSummary.Resources;
using Replay.Core.Implementation.Transfer.Queuing.Implementation;
using Replay.Core.Implementation.Transfer.Scheduling;
using Replay.Core.Implementation.Utilities;
using Replay.Common.Implementation.Utilities;
using Replay.Logging;
using Replay.Reporting.Contracts;
using AgentLocalization = Replay.Core.Implementation.Agents.AgentsLocalization;
using RepositoryType = Replay.Common.Contracts.Repositories.RepositoryType;

namespace Replay.Core.Implementation.Agents
{
    /// <summary>
    /// Subclasses supply the agent type, metadata retrieval and deletion. Properties marked
    /// ExternalDependency are assigned from outside after construction, so the constructor cannot
    /// use any of them.
    /// </summary>
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling", Justification = "Not a time for refactoring.")]
    public abstract class Agent : IAgent, IDisposable
    {
        #region fields

        /// <summary>
        /// One logger shared by all agents; it is written to only when reading the license fails
        /// and when a paused agent is resumed automatically.
        /// </summary>
        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();
        /// <summary>
        /// Incoming metadata is compared against this instance with == and != in
        /// UpdateVirtualMachineType and ForceAgentInfoUpdateInternal, to tell an empty metadata
        /// value apart from real metadata.
        /// </summary>
        private static readonly AgentMetadata EmptyMetadata = new AgentMetadata();
        private readonly Guid _id;

        /// <summary>
        /// Lazily filled by the AgentProtectionSettings property and replaced with the new settings
        /// by InvalidateAgentProtectionSettings whenever the Changed event fires for this agent.
        /// </summary>
        private AgentProtectionSettings _agentProtectionSettings;
        /// <summary>
        /// Lazily filled from the protection configuration and set back to null by
        /// InvalidateAgentProtectionStorageConfiguration, so the next read loads the storage
        /// settings again.
        /// </summary>
        private AgentProtectionStorageConfiguration _agentProtectionStorageConfiguration;
        /// <summary>
        /// Starts as Unknown and is changed only through SetAgentStatus, which also pushes the new
        /// value into the cached AgentInfo.
        /// </summary>
        private AgentStatus _status;
        /// <summary>
        /// The repository whose RepositoryStatusChanged event this agent is currently subscribed
        /// to; it is kept so the handler can be moved when the repository changes and removed in
        /// Dispose.
        /// </summary>
        private IRepository _repository;

        #endregion fields

        #region Constructor

        /// <summary>
        /// Stores only the identity and the initial status; Configuration stays null until
        /// Initialize runs.
        /// </summary>
        protected Agent(Guid id)
        {
            _status = AgentStatus.Unknown;
            _id = id;
        }

        /// <summary>
        /// Dispose(false) skips the unsubscribe block, so the finalizer touches no other objects.
        /// </summary>
        ~Agent()
        {
            Dispose(false);
        }

        #endregion

        #region external dependencies

        /// <summary>
        /// Initialize and most members use these dependencies without null checks. The only guarded
        /// ones are AgentCacheService in SetAgentStatus, MetadataCacheService in Dispose and
        /// EventGenerator in OnAgentStatusChanged.
        /// </summary>
        [ExternalDependency]
        public IBackgroundJobsProvider BackgroundJobsProvider { get; set; }

        [ExternalDependency]
        public IBackgroundJobService BackgroundJobService { get; set; }

        [ExternalDependency]
        public IMetadataCacheService MetadataCacheService { get; set; }

        [ExternalDependency]
        public IAgentCacheService AgentCacheService { get; set; }

        [ExternalDependency]
        public IReplicationService ReplicationService { get; set; }

        [ExternalDependency]
        public IRepositoriesProvider RepositoriesProvider { get; set; }

        [ExternalDependency]
        public IRecoveryPointsService RecoveryPointsService { get; set; }

        [ExternalDependency]
        public ILicenseService LicenseService { get; set; }

        [ExternalDependency]
        public IAgentConfigurationControllerFactory AgentConfigurationControllerFactory { get; set; }

        [ExternalDependency]
        public IRemoteCoresProvider RemoteCoresProvider { get; set; }

        [ExternalDependency]
        public IRecoveryPointsProvider RecoveryPointsProvider { get; set; }

        [ExternalDependency]
        public IAgentsRecoveryPointsProvider AgentsRecoveryPointsProvider { get; set; }

        [ExternalDependency]
        public IAgentsLocksProvider AgentsLocksProvider { get; set; }

        [ExternalDependency]
        public IAgentsSnapshotsAgendaProvider AgentsSnapshotsAgendaProvider { get; set; }

        [ExternalDependency]
        public IEventGenerator EventGenerator { get; set; }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Naming", "CA1704:IdentifiersShouldBeSpelledCorrectly", MessageId = "Foglight", Justification = "A partner product name")]
        [ExternalDependency]
        public IFoglightService FoglightService { get; set; }

        #endregion external dependencies

        #region IAgent members

        #region static IAgent members

        /// <summary>
        /// AgentType decides whether replication master lookups run and which virtual standby rules
        /// apply.
        /// </summary>
        public abstract AgentType AgentType { get; }
        protected abstract bool IsPossibleConvertToClusterOrAgent { get; }

        public abstract AgentMetadata GetMetadata(CancellationToken cancellationToken);
        public abstract AgentSummaryMetadata GetSummaryMetadata(CancellationToken cancellationToken);
        public abstract void Delete(bool deleteRecoveryPoints, bool keepTrackingChanges = false);

        public Guid Id => _id;

        public AgentDescriptor Descriptor
        {
            // Builds a new descriptor from the cached settings on every read, so changing the
            // returned object does not change the settings.
            get => AgentProtectionSettings.ToDescriptor(Id);

            set
            {
                // A write happens only when the host URI differs or the display name differs
                // ignoring case. Renaming "server01" to "SERVER01" with the same host therefore
                // changes nothing.
                if (AgentProtectionSettings.HostUri != value.HostUri || !AgentProtectionSettings.DisplayName.Equals(value.DisplayName, StringComparison.OrdinalIgnoreCase))
                {
                    // The change goes through the configuration controller;
                    // _agentProtectionSettings is refreshed only by the Changed handler, not by
                    // this setter.
                    Configuration.ProtectionSettings.Change(settings =>
                    {
                        settings.HostUri = value.HostUri;
                        settings.DisplayName = value.DisplayName;
                    });
                }
            }
        }

        public string DisplayName
        {
            get => AgentProtectionSettings.DisplayName;

            set
            {
                // Same case-insensitive check as in Descriptor, so a rename that only changes
                // letter case is not saved.
                if (!AgentProtectionSettings.DisplayName.Equals(value, StringComparison.OrdinalIgnoreCase))
                {
                    Configuration.ProtectionSettings.Change(settings => settings.DisplayName = value);
                }
            }
        }

        public string Tags
        {
            get => AgentProtectionSettings.Tags;

            // Tags are written on every set, without comparing against the current value.
            set => Configuration.ProtectionSettings.Change(settings => settings.Tags = value);
        }

        public string ClientCertificateThumbprint => AgentProtectionSettings.ClientCertificateThumbprint;

        /// <summary>
        /// Null when the agent has no protection configuration, and therefore no storage
        /// configuration.
        /// </summary>
        public string EncryptionKeyId => AgentProtectionStorageConfiguration?.EncryptionKeyId;

        public bool IsVolumeGroupingEnabled => AgentProtectionSettings.IsVolumeGroupingEnabled;

        public AgentStatus Status => _status;

        /// <summary>
        /// The base value has no flags set; GetCapabilityMachineFlags turns an empty flag set into
        /// StandaloneMachine.
        /// </summary>
        public virtual MachineFlags MachineFlags => 0L;

        /// <summary>
        /// Assigned once in Initialize; reading it earlier returns null, and most members then fail
        /// on it.
        /// </summary>
        public IAgentConfigurationController Configuration { get; private set; }

        /// <summary>
        /// Primary protection storage.
        /// </summary>
        public IRepository Repository
        {
            get
            {
                // The repository is found by the id stored in the storage configuration; an id
                // that is not in AllRepositories yields null.
                IRepository repository = AgentProtectionStorageConfiguration != null
                    ? RepositoriesProvider.AllRepositories.GetValueOrDefault(AgentProtectionStorageConfiguration.RepositoryId)
                    : null;
                // The status subscription moves only when a different, non-null repository
                // instance is found. If the lookup returns null, the old subscription is kept and
                // null is returned.
                if (repository != null && !ReferenceEquals(repository, _repository))
                {
                    if (_repository != null)
                    {
                        _repository.RepositoryStatusChanged -= OnRepositoryStatusChanged;
                    }

                    _repository = repository;
                    repository.RepositoryStatusChanged += OnRepositoryStatusChanged;
                }

                return repository;
            }
        }

        /// <summary>
        /// Secondary protection storage used in rollup only.
        /// </summary>
        public IRepository SecondaryRepository
        {
            get
            {
                // Only the retention policy's relocation settings decide whether a secondary
                // repository exists.
                RetentionPolicy retentionPolicy = Configuration.RetentionPolicy.Get().Policy;
                // A disabled relocation scope, an empty target id or an id unknown to the provider
                // all give null.
                return retentionPolicy.RelocateOutdated.RelocationScope.Enabled
                       && retentionPolicy.RelocateOutdated.TargetRepositoryId != Guid.Empty
                    ? RepositoriesProvider.AllRepositories.GetValueOrDefault(retentionPolicy.RelocateOutdated.TargetRepositoryId)
                    : null;
            }
        }

        public virtual bool IsCluster => false;

        public virtual Guid ParentClusterId => Guid.Empty;

        public virtual Guid ParentAgentId => Guid.Empty;

        /// <summary>
        /// Returns corresponding virtual machine type of the agent depending on the product type.
        /// </summary>
        public VirtualMachineType VirtualMachineType
        {
            get
            {
                // MachineDetails is stored as text; null or text that does not parse falls back to
                // None, which makes IsVirtual false.
                return Enum.TryParse(AgentProtectionSettings.MachineDetails, out VirtualMachineType type) ? type : VirtualMachineType.None;
            }
        }

        /// <summary>
        /// Returns true if agent is virtual machine.
        /// </summary>
        public bool IsVirtual => VirtualMachineType != VirtualMachineType.None;

        /// <summary>
        /// The provider hands out one lock object per agent id, so callers that lock on it
        /// serialize work on the same agent.
        /// </summary>
        public object LockObject => AgentsLocksProvider.GetAgentLockObject(Id);

        /// <summary>
        /// Returns agent's version deduced from the latest data transfer.
        /// </summary>
        public Version LastKnownVersion => AgentProtectionSettings.LastKnownVersion;

        /// <summary>
        /// Indicates if agent's license is expired.
        /// </summary>
        public bool IsAgentLicenseExpired
        {
            get
            {
                // Expired means either flag is set. Because GetLicenseStates returns Ok when the
                // license service throws, a failed lookup reads as not expired.
                AgentLicenseStates licenseStates = GetLicenseStates();
                return licenseStates.HasFlag(AgentLicenseStates.CannotManageExpired) ||
                       licenseStates.HasFlag(AgentLicenseStates.RetentionLimitExpired);
            }
        }

        #endregion static IAgent members

        #region dynamic IAgent members

        /// <summary>
        /// Returns info that contains only agent and it's metadata state
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity", Justification = "ok")]
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling", Justification = "Agent class is complicated")]
        public virtual AgentInfo GetInfo()
        {
            // Passing null makes a cache miss read metadata from MetadataCacheService inside
            // ForceAgentInfoUpdateInternal.
            return GetInfo(null);
        }

        public void RemoveAgentInfoCache()
        {
            // Dropping the cached AgentInfo makes the next GetInfo rebuild it through
            // ForceAgentInfoUpdateInternal.
            AgentCacheService.RemoveAgentInfoFromCache(Id);
        }

        public virtual AgentInfoSummary GetInfoSummary()
        {
            // The summary is not cached; it is built fresh on every call from the metadata cache
            // and the current settings.
            AgentMetadata cachedMetadata = MetadataCacheService.GetAgentMetadata(Id);
            // This call may resume protection as a side effect. It runs before the initializer
            // reads IsProtectionPaused, so the summary already reflects a resume made here.
            ProtectionPauseConfiguration pauseConfiguration = VerifyAgentPauseConfiguration();
            var agentInfo = new AgentInfoSummary
            {
                Id = Id,
                ParentClusterId = ParentClusterId,
                IsCluster = IsCluster,
                ParentAgentId = ParentAgentId,
                DisplayName = DisplayName,
                Descriptor = Descriptor,
                IsLicenseExpired = IsAgentLicenseExpired,
                LicenseStates = GetLicenseStates(),
                AgentType = AgentType,
                AgentStatus = Status,
                LastSnapshot = AgentsSnapshotsAgendaProvider.LastSnapshotTime(Id) ?? default(DateTime),
                NextSnapshot = AgentsSnapshotsAgendaProvider.NextSnapshotTime(Id) ?? default(DateTime),
                Version = cachedMetadata?.Version ?? new Version(),
                HasEncryptionKey = EncryptionKeyId != null,
                IsProtectionPaused = Configuration.OfProtection.IsPaused,
                IsSuitableForVirtualStandbyExport = IsSuitableForVirtualStandbyExport(cachedMetadata, Status, AgentType),
                RepositoryInfo = Repository?.GetSummaryInfo(),
                MachineFlags = MachineFlags,
                PausedUntilUpgrade = pauseConfiguration?.PausedUntilUpgrade ?? false
            };

            // Adds master and slave core summaries only when this agent appears in their
            // replicated agent lists.
            FillReplicationSummaryInfo(agentInfo);

            return agentInfo;
        }

        #endregion dynamic IAgent members

        #endregion IAgent members

        #region Protected properties

        /// <summary>
        /// The null-coalescing assignment caches the first non-null result; if Get returns null,
        /// the next read calls Get again.
        /// </summary>
        protected AgentProtectionSettings AgentProtectionSettings =>
            _agentProtectionSettings ?? (_agentProtectionSettings = Configuration.ProtectionSettings.Get());

        protected AgentProtectionStorageConfiguration AgentProtectionStorageConfiguration
        {
            get
            {
                // Only a non-null storage configuration is cached. With no protection
                // configuration the property returns null and tries again on the next read.
                if (_agentProtectionStorageConfiguration == null)
                {
                    AgentProtectionConfiguration protectionConfiguration = Configuration.OfProtection.Get();
                    if (protectionConfiguration != null)
                    {
                        _agentProtectionStorageConfiguration = protectionConfiguration.StorageConfiguration;
                    }
                }

                return _agentProtectionStorageConfiguration;
            }
        }

        #endregion Protected properties

        #region IDisposable members

        /// <summary>
        /// SuppressFinalize follows the full unsubscribe, so the finalizer does not run later for
        /// an object that has already been disposed.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        #endregion IDisposable members

        #region Public methods

        /// <summary>
        /// Returns info that contains only agent and it's metadata state
        /// </summary>
        public AgentMetadata GetCachedMetadata(bool wait = false)
        {
            return MetadataCacheService.GetAgentMetadata(Id, wait);
        }

        /// <summary>
        /// Returns summary info that contains only agent and it's summary metadata state
        /// </summary>
        public AgentSummaryMetadata GetCachedSummaryMetadata()
        {
            return MetadataCacheService.GetAgentSummaryMetadata(Id);
        }

        public virtual AgentDetailsInfo GetDetails()
        {
            // Metadata is read once and the same value feeds GetInfo, the Metadata field and the
            // suitability check. GetInfo uses it only if the AgentInfo cache has no entry.
            AgentMetadata cachedMetadata = GetCachedMetadata();
            var agentDetailsInfo = new AgentDetailsInfo
            {
                Info = GetInfo(cachedMetadata),
                ProtectionConfiguration = Configuration.OfProtection.Get(),
                Metadata = cachedMetadata,
                IsSuitableForVirtualStandbyExport = IsSuitableForVirtualStandbyExport(cachedMetadata, Status, AgentType)
            };

            // The recovery point details come from Info.RecoveryPointsInfo, which may be the
            // cached value rather than a fresh query.
            AgentRecoveryPointsDetails agentRecoveryPointsDetails =
                AgentsRecoveryPointsProvider.GetAgentRecoveryPointDetails(agentDetailsInfo.Info.RecoveryPointsInfo, true);
            agentDetailsInfo.LastExchangeChecksumCheck = agentRecoveryPointsDetails.LastExchangeChecksumCheck;
            agentDetailsInfo.LastExchangeLogTruncation = agentRecoveryPointsDetails.LastExchangeLogTruncation;
            agentDetailsInfo.LastExchangeMountabilityCheck = agentRecoveryPointsDetails.LastExchangeMountabilityCheck;
            agentDetailsInfo.LastSqlLogTruncation = agentRecoveryPointsDetails.LastSqlLogTruncation;
            agentDetailsInfo.LastSqlServerAttachabilityCheck = agentRecoveryPointsDetails.LastSqlAttachabilityCheck;
            agentDetailsInfo.LastOracleIntegrityCheck = agentRecoveryPointsDetails.LastOracleIntegrityCheck;
            agentDetailsInfo.LastOracleLogTruncation = agentRecoveryPointsDetails.LastOracleLogTruncation;

            // The details view excludes ad hoc exports from the progress lookup.
            AddExportStatusInfo(agentDetailsInfo);

            return agentDetailsInfo;
        }

        public AgentExportStatusInfo GetExportStatusInfo(bool includeAdHocExports)
        {
            // The result starts from the stored export configuration and is overridden by a
            // matching export job that is currently running.
            var info = new AgentExportStatusInfo
            {
                DisplayName = DisplayName,
                Id = Id,
                AgentType = AgentType,
                IsCluster = IsCluster
            };

            AgentExportConfiguration config = Configuration.OfExport.Get();
            info.HasVirtualStandby = config.Location != null;
            // With no export location, the description and the export type fall back to localized
            // placeholders.
            info.ExportTargetDescription = (config.Location == null) ? AgentLocalization.NotScheduledForExport : config.Location.ToString();
            info.DisplayExportType = (config.Location != null) ? config.Location.DisplayExportTypeName : AgentLocalization.NoneExportType;
            info.IsExportPaused = config.IsPausedPermanently();
            info.VirtualStandbyStatus = config.VirtualStandbyStatus;
            info.HasVirtualStandby = config.VirtualStandbyStatus != null;

            // in order to get the export job progress we should examine all export jobs
            // which are intended for current agent, and find the latest export job which
            // has the same target as the latest configuration
            IBackgroundJob lastExportJob = BackgroundJobsProvider.ActiveJobs
                .Where(
                    x =>
                    {
                        // A job qualifies only if its request is an ExportJobRequest that names
                        // this agent; ad hoc exports count only when includeAdHocExports is true.
                        var request = x.Request as ExportJobRequest;
                        if (request == null ||
                            !request.AgentIds.Contains(Id) ||
                            (request.IsAdHocExport && !includeAdHocExports))
                        {
                            return false;
                        }

                        // Volume image ids that FindVolumeImage cannot resolve are dropped, so
                        // only images that still exist contribute volume names.
                        IEnumerable<VolumeName> volumes = request.VolumeImageIds
                            .Select(id => RecoveryPointsProvider.FindVolumeImage(id))
                            .Where(volumeImage => volumeImage != null)
                            .Select(volumeImage => volumeImage.VolumeName);

                        var exportingVolumes = new VolumeNameCollection(volumes);

                        // A job matches the configuration when the RAM size is equal, at least one
                        // volume name is shared and the location is equal. A job exporting volumes
                        // C: and D: matches a configuration listing D: alone, provided RAM and
                        // location agree.
                        return
                            (request.RamInMegabytes == config.RamInMegabytes) &&
                            (config.ExportedVolumeNames.Intersect(exportingVolumes).Any()) &&
                            (request.Location.Equals(config.Location));
                    })
                .OrderByDescending(x => x.StartTime)
                .FirstOrDefault();

            if (lastExportJob != null)
            {
                // Only a running job changes the output; when the newest matching job is finished
                // or failed, the configuration values stay.
                if (lastExportJob.Status == JobStatus.Running)
                {
                    var request = (ExportJobRequest) lastExportJob.Request;
                    // Ad hoc runs get the AdHoc prefix in front of the location text; scheduled
                    // runs get an empty prefix.
                    info.ExportTargetDescription = ((request.IsAdHocExport ? AgentLocalization.AdHoc : string.Empty) + request.Location);
                    info.DisplayExportType = request.Location.DisplayExportTypeName;
                    info.VirtualStandbyProgress = lastExportJob.PercentProgress;
                }
            }

            return info;
        }

        public void ForceMetadataCacheUpdate()
        {
            // The status is set to Update, raising the status event, before the refresh is
            // requested, so readers see the pending update at once.
            SetAgentStatus(AgentStatus.Update, true);
            MetadataCacheService.ForceAgentMetadataCacheUpdate(Id);
        }

        public virtual AgentDashboardInfo GetDashboardInfo()
        {
            // The Repository getter is read once into a local, so the name and status shown come
            // from the same lookup.
            IRepository repository = Repository;
            AgentLicenseStates licenseStates = GetLicenseStates();
            var info = new AgentDashboardInfo
            {
                Id = Id,
                DisplayName = DisplayName,
                AgentType = AgentType,
                Status = Status,
                IsCluster = IsCluster,
                ParentClusterId = ParentClusterId,
                ParentAgentId = ParentAgentId,
                RepositoryName = repository != null
                    ? repository.Name
                    : StatusSummaryLocalization.Missing,
                RepositoryStatus = repository != null
                    ? repository.Status
                    : RepositoryStatus.Ready,
                HostName = Descriptor != null && Descriptor.HostUri != null
                    ? Descriptor.HostUri.Host
                    : null,
                IsProtectionPaused = Configuration.OfProtection.IsPaused,
                IsLicenseExpired = licenseStates.HasFlag(AgentLicenseStates.CannotManageExpired) ||
                                   licenseStates.HasFlag(AgentLicenseStates.RetentionLimitExpired)
            };
            return info;
        }

        public void WriteMetadataCredentials(MetadataCredentials metadataCredentials)
        {
            // A null argument is stored as an empty MetadataCredentials object.
            Configuration.ProtectionSettings.Change(settings => settings.MetadataCredentials = metadataCredentials ?? new MetadataCredentials());
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1024:UsePropertiesWhereAppropriate", Justification = "Must be a method")]
        public MetadataCredentials ReadMetadataCredentials()
        {
            // Also guards against settings written elsewhere with null credentials, so callers
            // always get an object.
            return AgentProtectionSettings.MetadataCredentials ?? new MetadataCredentials();
        }


        [InitializationMethod]
        public virtual void Initialize()
        {
            // Every member that reads Configuration depends on this assignment, so Initialize has
            // to run before the agent is used.
            Configuration = AgentConfigurationControllerFactory.Create(this);

            // subscribing to events
            Configuration.ProtectionSettings.Changed += InvalidateAgentProtectionSettings;
            Configuration.OfProtection.ProtectionStorageChanged += InvalidateAgentProtectionStorageConfiguration;
            // This event is raised for all agents, which is why OnMetadataChanged filters on the
            // agent id. Each handler added here has a matching removal in Dispose.
            MetadataCacheService.MetadataChanged += OnMetadataChanged; 
        }

        #endregion

        #region Protected methods

        protected virtual void Dispose(bool disposing)
        {
            // Only the explicit Dispose path removes handlers; every subscription made in
            // Initialize and in the Repository getter is undone here.
            if (disposing)
            {
                if (MetadataCacheService != null)
                {
                    MetadataCacheService.MetadataChanged -= OnMetadataChanged;
                }

                if (Configuration.ProtectionSettings != null)
                {
                    Configuration.ProtectionSettings.Changed -= InvalidateAgentProtectionSettings;
                }

                if (Configuration.OfProtection != null)
                {
                    Configuration.OfProtection.ProtectionStorageChanged -= InvalidateAgentProtectionStorageConfiguration;
                }

                // Only the last repository remembered by the Repository getter still has this
                // agent's handler, so it is the only one unsubscribed.
                if (_repository != null)
                {
                    _repository.RepositoryStatusChanged -= OnRepositoryStatusChanged;
                }
            }
        }

        protected virtual void ExecuteDeleteAgentJob(bool deleteRecoveryPoints, bool keepTrackingChanges = false)
        {
            // The deletion itself happens in the background job; this method only queues a request
            // that names this single agent.
            var request = new DeleteAgentJobRequest { AgentIds = new AgentIdsCollection { Id }, DeleteRecoveryPoints = deleteRecoveryPoints, KeepTrackingChanges = keepTrackingChanges };
            BackgroundJobService.PushJobToStart(request);
        }

        protected void SetAgentStatus(AgentStatus newAgentStatus, bool generateEvent = true)
        {
            // Setting the same status again is a no-op: no cache write and no event.
            if (_status != newAgentStatus)
            {
                _status = newAgentStatus;

                if (AgentCacheService != null)
                {
                    // The cache service gets the change as a delegate plus a predicate, so only a
                    // cached entry whose status differs is modified.
                    Action<AgentInfo> makeChanges = agentInfo => agentInfo.Status = newAgentStatus;
                    Predicate<AgentInfo> predicate = agentInfo => agentInfo.Status != newAgentStatus;
                    AgentCacheService.UpdateAgentInfoCache(Id, makeChanges, predicate);
                }

                // With generateEvent false, the field and the cache are updated but no status
                // event is raised.
                if (generateEvent)
                {
                    OnAgentStatusChanged();
                }
            }
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Need to catch any exceptions")]
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1024:UsePropertiesWhereAppropriate", Justification = "Not a property")]
        protected virtual AgentLicenseStates GetLicenseStates()
        {
            // Any exception from the license service is logged and mapped to Ok, so every caller
            // sees an unrestricted license after a failure.
            try
            {
                AgentLicenseInfo agentLicenseInfo = LicenseService.GetAgentLicenseInfo(Id.ToString());
                return agentLicenseInfo.LicenseStates;
            }
            catch (Exception exception)
            {
                _logger.ErrorException(exception, "Get license states failed");
                return AgentLicenseStates.Ok;
            }
        }

        protected virtual bool IsSuitableForDirectToTargetTransfer(AgentMetadata cachedMetadata)
        {
            // Both capability checks default to false and are overridden by agent types that
            // support the feature.
            return false;
        }

        protected virtual bool IsSuitableForClientSideDeduplication(AgentMetadata cachedMetadata)
        {
            return false;
        }

        protected virtual void OnMetadataChanged(object sender, MetadataCacheServiceEventArgs args)
        {
            // The metadata cache raises this event for every agent, so only notifications for this
            // id update the virtual machine type.
            if (args.Agent.Id == Id)
            {
                AgentMetadata metadata = args.AgentMetadata;
                UpdateVirtualMachineType(metadata);
            }
        }

        #endregion Protected methods

        #region Private methods

        protected MachineFlags GetCapabilityMachineFlags(MachineFlags machineFlags)
        {
            // The flags passed in are kept, and cluster flags are added on top of them.
            MachineFlags flags = machineFlags;

            if (IsCluster)
            {
                // A cluster agent without a parent cluster is the controller; one with a parent is
                // a node. For example, IsCluster true with an empty ParentClusterId adds
                // ClusterController.
                flags |= ParentClusterId == Guid.Empty ?
                    MachineFlags.ClusterController :
                    MachineFlags.ClusterNode;
            }

            // A non-cluster agent with no flags is reported as StandaloneMachine instead of 0.
            return flags == 0 ? MachineFlags.StandaloneMachine : flags;
        }

        private void UpdateVirtualMachineType(AgentMetadata agentMetadata)
        {
            AgentProtectionSettings agentProtectionSettings = AgentProtectionSettings;

            // Null metadata maps to the text for None, so a virtual machine type that was stored
            // earlier is reset.
            string newVmType = agentMetadata != null
                ? agentMetadata.VirtualMachineType.ToString()
                : VirtualMachineType.None.ToString();

            // The cached settings object is changed in place and then saved with Set, and only
            // when the stored text actually differs, which avoids a write on every metadata
            // refresh.
            if (agentMetadata != EmptyMetadata && newVmType != agentProtectionSettings.MachineDetails)
            {
                agentProtectionSettings.MachineDetails = newVmType;
                Configuration.ProtectionSettings.Set(agentProtectionSettings);
            }
        }

        private void AddExportStatusInfo(AgentDetailsInfo details)
        {
            details.ExportStatusInfo = GetExportStatusInfo(false);
        }

        private string GetHostUri()
        {
            // Null when there is no descriptor or no host URI; otherwise the full URI text.
            return Descriptor?.HostUri != null ? Descriptor.HostUri.ToString() : null;
        }

        private ClusterTypes GetAgentClusterType(AgentMetadata cachedMetadata)
        {
            // Cached metadata wins. Only clusters without cached metadata fall back to the newest
            // metadata stored in recovery points, and every other case yields None.
            if (cachedMetadata != null)
            {
                return cachedMetadata.ClusterType;
            }
            else if (IsCluster)
            {
                AgentMetadata metadata = AgentsRecoveryPointsProvider.GetLatestMetadataFromRecoveryPoints(Id, true);

                return metadata != null ? metadata.ClusterType : ClusterTypes.None;
            }

            return ClusterTypes.None;
        }

        private void FillAgentConnectionError(AgentInfo agentInfo)
        {
            Exception exc = MetadataCacheService.GetAgentConnectionError(Id);
            // Assigning null clears an error left on a cached AgentInfo by an earlier read.
            agentInfo.LastConnectionError = exc != null
                ? ExceptionBeautifier.CreateServerErrorForException(exc)
                : null;
        }

        /// <summary>
        /// Gets replication info for local cores, for agent which participate in replication.
        /// Replication cores info is cached and obtained from remote cores.
        /// </summary>
        /// <param name="agentInfo">Agent info to be filled.</param>
        private void FillReplicationInfo(AgentInfo agentInfo)
        {
            // Master core lookup applies only to replication agent types; slave cores are checked
            // for every agent.
            if (AgentType == AgentType.MasterReplication ||
                AgentType == AgentType.SlaveReplication)
            {
                // filling master core info
                IRemoteMasterCore masterCore = RemoteCoresProvider.WorkingMasterCores.Values
                    .FirstOrDefault(c => c.ReplicatedAgents
                        .Any(a => a.Id == Id));

                if (masterCore != null)
                {
                    // The cache is keyed by the master core id, and the delegate fetches the info
                    // from the remote core when the cache needs it.
                    RemoteMasterCoreInfo cachedMasterCoreInfo = AgentCacheService.GetOrUpdateRemoteMasterCoreInfo(masterCore.Id,
                        () => masterCore.GetRemoteMasterCoreInfo());

                    // Least used info from cached agent info, that corresponds to the last execution of this method.
                    // We do not need to use separate list of the agents from the info in agentInfo.MasterCoreInfo.Agents,
                    // because this instance will be used in the UI, causing recursion in converting it to JSON.
                    List<RemoteCoreAgentInfo> noLongerUsedAgents = cachedMasterCoreInfo.Agents.Where(x => x.AgentInfo.Id != Id).ToList();
                    foreach (RemoteCoreAgentInfo noLongerUsed in noLongerUsedAgents)
                    {
                        cachedMasterCoreInfo.Agents.Remove(noLongerUsed);
                    }

                    agentInfo.MasterCoreInfo = cachedMasterCoreInfo;
                }
            }

            // filling slave core info
            agentInfo.SlaveCoreInfoItems.Clear();
            // Unlike the master lookup, all slave cores are searched, not only working ones.
            IEnumerable<IRemoteSlaveCore> slaveCores = RemoteCoresProvider.AllSlaveCores.Values
                .Where(c => c.ReplicatedAgents.Any(x => x.Id == Id));

            foreach (IRemoteSlaveCore slaveCore in slaveCores)
            {
                RemoteSlaveCoreInfo cachedSlaveCoreInfo = AgentCacheService.GetOrUpdateRemoteSlaveCoreInfo(slaveCore.Id,
                    () => slaveCore.GetInfo());

                // Least used info from cached agent info, that corresponds to the last execution of this method.
                // We do not need to use separate list of the agents from the info in agentInfo.SlaveCoreInfo.Agents,
                // because this instance will be used in the UI, causing recursion in converting it to JSON.
                List<RemoteCoreAgentInfo> noLongerUsedAgents = cachedSlaveCoreInfo.Agents.Where(x => x.AgentInfo.Id != Id).ToList();
                foreach (RemoteCoreAgentInfo noLongerUsed in noLongerUsedAgents)
                {
                    cachedSlaveCoreInfo.Agents.Remove(noLongerUsed);
                }

                agentInfo.SlaveCoreInfoItems.Add(cachedSlaveCoreInfo);
            }
        }

        /// <summary>
        /// Gets replication summary info for local cores, for agent which participate in replication.
        /// Replication cores info is cached and obtained from remote cores.
        /// </summary>
        /// <param name="agentInfo">Agent info to be filled.</param>
        private void FillReplicationSummaryInfo(AgentInfoSummary agentInfo)
        {
            // Follows the same steps as FillReplicationInfo, but uses the summary types and the
            // summary cache entries.
            if (AgentType == AgentType.MasterReplication ||
                AgentType == AgentType.SlaveReplication)
            {
                // filling master core info
                IRemoteMasterCore masterCore = RemoteCoresProvider.WorkingMasterCores.Values
                    .FirstOrDefault(c => c.ReplicatedAgents
                        .Any(a => a.Id == Id));

                if (masterCore != null)
                {
                    ReplicationCoreSummaryInfo cachedMasterCoreInfo = AgentCacheService.GetOrUpdateRemoteMasterCoreSummaryInfo(masterCore.Id,
                        () => masterCore.GetReplicationMasterCoreInfo());

                    // Least used info from cached agent info, that corresponds to the last execution of this method.
                    // We do not need to use separate list of the agents from the info in agentInfo.MasterCoreSummaryInfo.Agents,
                    // because this instance will be used in the UI, causing recursion in converting it to JSON.
                    List<RemoteCoreAgentInfoSummary> noLongerUsedAgents = cachedMasterCoreInfo.Agents.Where(x => x.Id != Id).ToList();
                    foreach (RemoteCoreAgentInfoSummary noLongerUsed in noLongerUsedAgents)
                    {
                        cachedMasterCoreInfo.Agents.Remove(noLongerUsed);
                    }

                    agentInfo.MasterCoreSummaryInfo = cachedMasterCoreInfo;
                }
            }

            // filling slave core info
            IEnumerable<IRemoteSlaveCore> slaveCores = RemoteCoresProvider.AllSlaveCores.Values
                .Where(c => c.ReplicatedAgents.Any(x => x.Id == Id));

            foreach (IRemoteSlaveCore slaveCore in slaveCores)
            {
                ReplicationCoreSummaryInfo cachedSlaveCoreInfo = AgentCacheService.GetOrUpdateRemoteSlaveCoreSummaryInfo(slaveCore.Id,
                    () => slaveCore.GetSummaryInfo());

                // Least used info from cached agent info, that corresponds to the last execution of this method.
                // We do not need to use separate list of the agents from the info in agentInfo.SlaveCoreSummaryInfo.Agents,
                // because this instance will be used in the UI, causing recursion in converting it to JSON.
                List<RemoteCoreAgentInfoSummary> noLongerUsedAgents = cachedSlaveCoreInfo.Agents.Where(x => x.Id != Id).ToList();
                foreach (RemoteCoreAgentInfoSummary noLongerUsed in noLongerUsedAgents)
                {
                    cachedSlaveCoreInfo.Agents.Remove(noLongerUsed);
                }

                agentInfo.SlaveCoreSummaryInfo.Add(cachedSlaveCoreInfo);
            }
        }

        private void InvalidateAgentProtectionSettings(object sender, ConfigEventArgs<AgentProtectionSettings> args)
        {
            // The new settings are taken only when the sender is an IAgent with this id; any other
            // sender is ignored.
            var agent = sender as IAgent;
            if (agent != null && agent.Id == Id)
            {
                _agentProtectionSettings = args.Config;
            }
        }

        private void InvalidateAgentProtectionStorageConfiguration(object sender, AgentEventArgs args)
        {
            if (args.Agent.Id == Id)
            {
                // Clearing instead of reloading makes the next property read fetch the new storage
                // configuration.
                _agentProtectionStorageConfiguration = null;
            }
        }

        private void OnRepositoryStatusChanged(object sender, RepositoryStatusChangedEventArgs args)
        {
            // A repository status change invalidates the cached AgentInfo, so the next GetInfo
            // rebuilds the repository fields.
            RemoveAgentInfoCache();
        }

        private RepositorySummaryInfo GetRepositoryInfo(AgentRecoveryPointsInfo recoveryPointsInfo)
        {
            // Precedence: the live repository first, then the repository summary stored with the
            // recovery points, then a Missing placeholder with an empty id, Unknown type and Ready
            // status.
            RepositorySummaryInfo summaryInfo = new RepositorySummaryInfo();
            if (Repository != null)
            {
                summaryInfo.Id = Repository.Id;
                summaryInfo.RepositoryName = Repository.Name;
                summaryInfo.RepositoryType = Repository.RepositoryType;
                summaryInfo.Status = Repository.Status;
            }
            else if (recoveryPointsInfo != null && recoveryPointsInfo.RepositorySummaryInfo != null)
            {
                summaryInfo.Id = recoveryPointsInfo.RepositorySummaryInfo.Id;
                summaryInfo.RepositoryName = recoveryPointsInfo.RepositorySummaryInfo.RepositoryName;
                summaryInfo.RepositoryType = recoveryPointsInfo.RepositorySummaryInfo.RepositoryType;
                summaryInfo.Status = recoveryPointsInfo.RepositorySummaryInfo.Status;
            }
            else
            {
                summaryInfo.Id = Guid.Empty;
                summaryInfo.RepositoryName = StatusSummaryLocalization.Missing;
                summaryInfo.RepositoryType = RepositoryType.Unknown;
                summaryInfo.Status = RepositoryStatus.Ready;
            }

            return summaryInfo;
        }

        private AgentInfo GetInfo(AgentMetadata metadata)
        {
            // getting AgentInfo from AgentInfoCache, 
            // if AgentInfo is missing in AgentsInfoCache GetOrUpdate calls ForceAgentInfoUpdateInternal

            AgentInfo agentInfo = AgentCacheService.GetOrUpdateAgentInfo(Id, () => ForceAgentInfoUpdateInternal(metadata));
            agentInfo.FoglightLink = FoglightService.GetUrlForAgent(this);
            // The cached entry may hold the status from when it was built, so the current _status
            // always replaces it.
            agentInfo.Status = _status;
            
            FillReplicationInfo(agentInfo);

            FillAgentConnectionError(agentInfo);

            return agentInfo;
        }

        private AgentInfo ForceAgentInfoUpdateInternal(AgentMetadata metadata = null)
        {
            // An explicitly passed metadata value takes priority over the metadata cache.
            AgentMetadata cachedMetadata = metadata ?? MetadataCacheService.GetAgentMetadata(Id);
            Exception connectionError = MetadataCacheService.GetAgentConnectionError(Id);
            
            AgentExportConfiguration exportConfiguration = Configuration.OfExport.Get();

            // The recovery point info feeds the repository fallback, the counts, the snapshot time
            // and the secondary repository fields.
            AgentRecoveryPointsInfo agentRecoveryPointsInfo = AgentsRecoveryPointsProvider.GetAgentRecoveryPointsInfo(Id, true);
            RepositorySummaryInfo repositoryInfo = GetRepositoryInfo(agentRecoveryPointsInfo);

            var virtualMetadata = cachedMetadata as AgentMetadataVirtualMachine;

            // May resume protection before the info is built, in which case PausedUntilUpgrade
            // ends up false.
            ProtectionPauseConfiguration pauseConfiguration = VerifyAgentPauseConfiguration();

            var agentInfo = new AgentInfo
            {
                // агент и его метаданные
                Id = Id,
                ParentClusterId = ParentClusterId,
                IsCluster = IsCluster,
                ClusterType = GetAgentClusterType(cachedMetadata),
                Descriptor = AgentProtectionSettings.ToDescriptor(Id),
                ParentAgentId = ParentAgentId,
                MachineFlags = MachineFlags,
                AgentType = AgentType,
                DisplayName = DisplayName,
                Version = cachedMetadata?.Version,
                Status = connectionError == null && (cachedMetadata == null || cachedMetadata == EmptyMetadata)
                    ? AgentStatus.Update
                    : Status,
                IsPossibleConvertToClusterOrAgent = IsPossibleConvertToClusterOrAgent,
                Tags = Tags,
                HostUri = GetHostUri(),
                LicenseStates = GetLicenseStates(),
                IsEC2Instance = agentRecoveryPointsInfo != null && agentRecoveryPointsInfo.IsEC2Instance,
                // информация о точках восстановления
                RecoveryPointsInfo = agentRecoveryPointsInfo,
                // остальное
                VirtualMachineType = VirtualMachineType,
                IsSuitableForVirtualStandbyExport = IsSuitableForVirtualStandbyExport(cachedMetadata, Status, AgentType),
                IsSuitableForDirectToTargetTransfer = IsSuitableForDirectToTargetTransfer(cachedMetadata),
                IsSuitableForClientSideDeduplication = IsSuitableForClientSideDeduplication(cachedMetadata),
                // информация о хранилище
                RepositoryId = repositoryInfo.Id,
                RepositoryName = repositoryInfo.RepositoryName,
                RepositoryType = repositoryInfo.RepositoryType,
                RepositoryStatus = repositoryInfo.Status,
                // информация о сохранности данных файл-системы
                ApplicationSupportStatus = virtualMetadata != null ? virtualMetadata.ApplicationSupportStatus : null,
                // информация о паузе
                PausedUntilUpgrade = pauseConfiguration?.PausedUntilUpgrade ?? false
            };

            // если секция сведений о точках восстановления не пуста
            RepositorySummaryInfo secondaryRepositorySummaryInfo = null;
            if (agentRecoveryPointsInfo != null)
            {
                // Counts and the last snapshot time are copied only when there is at least one
                // recovery point; otherwise the defaults of AgentInfo remain.
                if (agentRecoveryPointsInfo.RecoveryPointCount != 0)
                {
                    agentInfo.RecoveryPointCount = agentRecoveryPointsInfo.RecoveryPointCount;
                    agentInfo.ProtectedDataBytes = agentRecoveryPointsInfo.ProtectedDataBytes;
                    agentInfo.LastSnapshot = agentRecoveryPointsInfo.NewestDateTimestamp;
                }

                secondaryRepositorySummaryInfo = agentRecoveryPointsInfo.SecondaryRepositorySummaryInfo;
            }

            // Without secondary repository info, the id is Guid.Empty and the name is empty.
            agentInfo.SecondaryRepositoryId = secondaryRepositorySummaryInfo == null ? Guid.Empty : secondaryRepositorySummaryInfo.Id;
            agentInfo.SecondaryRepositoryName = secondaryRepositorySummaryInfo == null ? string.Empty : secondaryRepositorySummaryInfo.RepositoryName;

            if (cachedMetadata != null)
            {
                // Each application flag is set only when its metadata section exists; a missing
                // section leaves the AgentInfo default.
                if (cachedMetadata.ExchangeMetadata != null)
                {
                    agentInfo.HasExchangeInstance = cachedMetadata.ExchangeMetadata.IsExchangeInstalled;
                }

                if (cachedMetadata.SqlMetadata != null)
                {
                    agentInfo.HasSqlInstance = cachedMetadata.SqlMetadata.IsSqlServerInstalled;
                }

                if (cachedMetadata.OracleMetadata != null)
                {
                    agentInfo.HasOracleInstance = cachedMetadata.OracleMetadata.IsOracleServerInstalled;
                    agentInfo.OracleHealthStatus = cachedMetadata.OracleMetadata.HealthStatus;
                }
            }

            // Virtual Standby information
            if (exportConfiguration.Location != null)
            {
                // Virtual standby fields are filled only when an export location is configured.
                agentInfo.HasVirtualStandby = true;

                agentInfo.VirtualStandbyDescription = exportConfiguration.Location.Description;
                agentInfo.IsExportPaused = exportConfiguration.IsPausedPermanently();
            }

            if (AgentProtectionStorageConfiguration != null)
            {
                // Unlike the summary, an empty key id counts as no key here.
                agentInfo.HasEncryptionKey = !string.IsNullOrEmpty(AgentProtectionStorageConfiguration.EncryptionKeyId);
                agentInfo.IsEncryptedByRepository = AgentProtectionStorageConfiguration.EnableSafeDataStoring;
            }

            return agentInfo;
        }

        private void OnAgentStatusChanged()
        {
            // Nothing is raised when no event generator is assigned.
            EventGenerator?.GenerateEvent<AgentStatusChangedEvent, ProtectionEventDetailsInfo>(new ProtectionEventDetailsInfo(Id, DisplayName));
        }

        private static bool IsSuitableForVirtualStandbyExport(AgentMetadata metadata, AgentStatus status, AgentType agentType)
        {
            // Only synchronized agents can export, and groups never can. Missing metadata and
            // placeholder metadata of replicated agents also rule it out.
            if (status != AgentStatus.Synchronized ||
                agentType == AgentType.Group ||
                metadata == null ||
                IsReplicatedAgentWithDefaultMetadata(agentType, metadata))
            {
                return false;
            }

            if (agentType == AgentType.Cluster ||
                metadata.IsCluster)
            {
                // Clusters qualify if any of the listed replication or mirror flags is set, or if
                // the cluster type is exactly None; any other cluster type is rejected.
                return metadata.ClusterType.HasFlag(ClusterTypes.ReplicationSupportedShared) ||
                    metadata.ClusterType.HasFlag(ClusterTypes.MirrorCluster) ||
                    metadata.ClusterType.HasFlag(ClusterTypes.ReplicationSupportedStandard) ||
                    metadata.ClusterType == ClusterTypes.None;
            }

            return true;
        }

        private static bool IsReplicatedAgentWithDefaultMetadata(AgentType agentType, AgentMetadata metadata)
        {
            // A master replication agent whose metadata has an empty AgentId is treated as
            // carrying default metadata, not real data from the machine.
            return agentType == AgentType.MasterReplication && metadata.AgentId == Guid.Empty;
        }

        /// <summary>
        /// Verify agent pause configuration.
        /// 
        /// The protection will be resumed if 2 conditions are true:
        /// 1. The agent is paused due to upgrade.
        /// 2. The agent have supported protocol.
        /// </summary>
        /// <returns>Pause configuration</returns>
        private ProtectionPauseConfiguration VerifyAgentPauseConfiguration()
        {
            // A missing protection configuration gives a null pause configuration, which is
            // returned unchanged.
            ProtectionPauseConfiguration pauseConfiguration = Configuration.OfProtection.Get()?.PauseConfiguration;

            if (pauseConfiguration != null && pauseConfiguration.PausedUntilUpgrade)
            {
                // Resume happens only for agents paused until upgrade whose last known version has
                // reached the minimum supported by the transfer queue. A null LastKnownVersion
                // compares as lower than any Version, so protection stays paused.
                if (LastKnownVersion >= TransferQueueService.MinSupportedAgentVersion)
                {
                    _logger.Debug("Protection of the agent '{0}' with supported version '{1}' will be automatically resumed.", DisplayName, LastKnownVersion);
                    // Resuming is a side effect of reading info or summary; the null return tells
                    // callers that no pause is left.
                    Configuration.OfProtection.ResumeProtection();
                    // The agent protection was just resumed. Let's reset the pause configuration.
                    return null;
                }
            }

            return pauseConfiguration;
        }

        #endregion Private methods
    }
}
