/*
 * Queues Exchange mountability and checksum checks for recovery points, runs the checksum check as
 * a registered nightly job, and builds requests that copy Exchange DLLs from protected agents to
 * this core and from this core to slave cores. New recovery points come in through the
 * RecoveryPointAdded subscription set up in the constructor. Each one either goes to the
 * mountability queue or is reported at once through RecoveryPointMountChecked. For each DLL, the
 * transfer decision compares file versions first and MD5 hashes second against the other side.
 * Running download and upload jobs are checked before a request is returned, so the same Exchange
 * versions are not transferred twice. Queue configuration and contents pass straight through to
 * the two queue services.
 */
#define CODE_ANALYSIS

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.Agents.Configuration;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.Clusters;
using Replay.Core.Contracts.Configuring;
using Replay.Core.Contracts.Events.EventDefinitions.Protection.Exchange;
using Replay.Core.Contracts.Exchange;
using Replay.Core.Contracts.Exchange.ChecksumChecks;
using Replay.Core.Contracts.Exchange.MountabilityChecks;
using Replay.Core.Contracts.NightlyJobs;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Contracts.RecoveryPoints.Components;
using Replay.Core.Contracts.RecoveryPoints.Components.Exchange;
using Replay.Core.Contracts.Replication;
using Replay.Core.Contracts.Replication.Jobs;
using Replay.Core.Contracts.Rollup;
using Replay.Core.Implementation.Configuring;
using Replay.Core.Implementation.Replication;
using Replay.Core.Implementation.Replication.Jobs;
using Replay.Core.Implementation.Rollup;
using Replay.Logging;
using Replay.ServiceHost.Contracts.Configuration;
using Replay.ServiceHost.Contracts.Services;
using Replay.ServiceHost.Implementation.Configuration;
using Replay.Core.Contracts.Events;
using Replay.Common.Contracts;
using Replay.Common.Contracts.Hash;
using Replay.Localization.Base.Contracts;

namespace Replay.Core.Implementation.Exchange
{
    /// <summary>
    /// Per-agent settings are AgentExchangeServerSettings, reached through the configurator that
    /// SelectConfigurator returns. The service-wide configuration is stored under
    /// ExchangeServiceConfigurationName, which is passed to the base constructor.
    /// </summary>
    [SuppressMessage("Microsoft.Design", "CA1063:ImplementIDisposableCorrectly", Justification = "It's correct")]
    [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling", Justification = "It is big, too big")]
    public class ExchangeService : AgentsConfigurableService<ExchangeServiceConfiguration, AgentExchangeServerSettings>, IExchangeService
    {
        /// <summary>
        /// Raised by OnRecoveryPointMountChecked. Inside this class that happens when a new
        /// recovery point belongs to a monitoring proxy agent or needs no mountability check.
        /// </summary>
        public event EventHandler<RecoveryPointMountCheckedEventArgs> RecoveryPointMountChecked;

        /// <summary>
        /// Raised only from OnChecksumChecked, and only for an agent id found among the protected
        /// agents.
        /// </summary>
        public event EventHandler<NightlyJobAgentEventArgs> ChecksumChecked;

        public const string ExchangeConfigurationName = "AgentExchangeServerConfiguration";

        /// <summary>
        /// Key for the global, agent-independent checksum nightly settings. The nightly settings
        /// getter and setter use it when they receive Guid.Empty as the agent id.
        /// </summary>
        private const string ChecksumCheckNightlyJobConfigurationName = "ChecksumCheckNightlyJob";

        private const string ExchangeServiceConfigurationName = "ExchangeServiceConfiguration";
        /// <summary>
        /// Compared case-insensitively in NeedSkipExchangeDll. This one DLL is left out of
        /// transfers for agents whose version major is 5.
        /// </summary>
        private const string MicrosoftExchangeDataCommonLibrary = "Microsoft.Exchange.Data.Common.dll";

        /// <summary>
        /// Held in UpdateExchangeDllListForAgentInternal while it looks for running download and
        /// upload jobs, so callers on this instance run those checks one at a time.
        /// </summary>
        private readonly object _downloadJobCheckLock;
        private readonly IBackgroundJobsProvider _backgroundJobsProvider;
        private readonly IRecoveryPointsProvider _recoveryPointsProvider;
        private readonly IAgentsRecoveryPointsProvider _agentsRecoveryPointsProvider;
        private readonly IMountabilityCheckQueueService _mountabilityQueueService;
        private readonly IChecksumCheckQueueService _checksumQueueService;
        private readonly INightlyJobsService _nightlyJobsService;
        private readonly IHashCalculator _hashCalculator;
        private readonly IRemoteCoresProvider _remoteCoresProvider;
        private readonly IAgentsServiceEventsProvider _agentsServiceEventsProvider;
        private readonly IEventGenerator _eventGenerator;

        /// <summary>
        /// Static, so one logger is shared by every instance of the service.
        /// </summary>
        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

        public ExchangeService(
            IAgentsProvider agentsProvider,
            IRecoveryPointsProvider recoveryPointsProvider,
            IMountabilityCheckQueueService mountabilityQueueService,
            IChecksumCheckQueueService checksumQueueService,
            INightlyJobsService nightlyJobsService,
            IConfigurationService configurationService,
            IHashCalculator hashCalculator,
            IAgentsRecoveryPointsProvider agentsRecoveryPointsProvider,
            IRemoteCoresProvider remoteCoresProvider,
            IBackgroundJobsProvider backgroundJobsProvider,
            IAgentsServiceEventsProvider agentsServiceEventsProvider,
            IEventGenerator eventGenerator)
            : base(agentsProvider, configurationService, ExchangeServiceConfigurationName, true)
        {
            // Created before the event subscriptions below, so it exists by the time a subscribed
            // handler can run.
            _downloadJobCheckLock = new object();
            _agentsRecoveryPointsProvider = agentsRecoveryPointsProvider;
            _remoteCoresProvider = remoteCoresProvider;
            _backgroundJobsProvider = backgroundJobsProvider;
            _agentsServiceEventsProvider = agentsServiceEventsProvider;
            _hashCalculator = hashCalculator;
            _recoveryPointsProvider = recoveryPointsProvider;
            _mountabilityQueueService = mountabilityQueueService;
            _checksumQueueService = checksumQueueService;
            _nightlyJobsService = nightlyJobsService;

            // Forwards the deleted agent and the nullable DeleteRecoveryPoints flag.
            // OnAgentDeleted treats null the same as true.
            _agentsServiceEventsProvider.AgentDeleted += (_, args) => OnAgentDeleted(args.Agent, args.DeleteRecoveryPoints);

            // Every added recovery point is wrapped with both flags false, so automatic
            // mountability checks are never forced. The subscription is active as soon as
            // construction finishes, even before Initialize is called.
            _recoveryPointsProvider.RecoveryPointAdded += (sender, args) => OnRecoveryPointAdded(new RecoveryPointMountCheckedEventArgs(args.RecoveryPoint, false, false));
            _eventGenerator = eventGenerator;
        }

        /// <summary>
        /// Builds a flags value with one flag per edition group. A flag is set when at least one of
        /// that group's required DLLs is present and compatible. Example: if only the 2010-or-later
        /// DLLs qualify, the result is Exchange2010More alone. If none qualify, the result is the
        /// zero value.
        /// </summary>
        public ExchangeServerVersions GetPresentExchangeDllsVersions()
        {
            // Zero means no edition group has been found yet. Each check below can only add a
            // flag.
            ExchangeServerVersions versions = (ExchangeServerVersions)0;
            var requiredDllsService = new global::MailboxRestore.Implementation.Common.RequiredDllService();
            if (requiredDllsService.GetRequiredDlls(global::MailboxRestore.Contracts.Common.EdbFileVersion.Exchange2007More).Any(dll => dll.IsPresentAndCompatible))
            {
                versions |= ExchangeServerVersions.Exchange2007More;
            }

            if (requiredDllsService.GetRequiredDlls(global::MailboxRestore.Contracts.Common.EdbFileVersion.Exchange2010More).Any(dll => dll.IsPresentAndCompatible))
            {
                versions |= ExchangeServerVersions.Exchange2010More;
            }

            if (requiredDllsService.GetRequiredDlls(global::MailboxRestore.Contracts.Common.EdbFileVersion.Exchange2013More).Any(dll => dll.IsPresentAndCompatible))
            {
                versions |= ExchangeServerVersions.Exchange2013More;
            }

            if (requiredDllsService.GetRequiredDlls(global::MailboxRestore.Contracts.Common.EdbFileVersion.Exchange2016More).Any(dll => dll.IsPresentAndCompatible))
            {
                versions |= ExchangeServerVersions.Exchange2016More;
            }

            return versions;
        }

        /// <summary>
        /// Reports this core's copy of one Exchange DLL: its name, MD5 hash and file version if the
        /// file exists, or a bare NotExist status if it doesn't. NeedUploadDllToSlaveCore reads the
        /// same shape of answer from a slave core through its replication client.
        /// </summary>
        public Common.Contracts.FileTransferring.FileInformation GetFileInfoForExchangeDll(
            string fileName,
            Common.Contracts.Metadata.Exchange.ExchangeServerVersion exchangeServerVersion)
        {
            Dictionary<string, string> dlls = ExchangeDllsHelper.GetExchangeDlls(exchangeServerVersion, false);
            // The dictionary indexer throws KeyNotFoundException when fileName isn't one of the
            // DLLs listed for that Exchange version.
            string filePath = dlls[fileName];
            if (File.Exists(filePath))
            {
                return new Common.Contracts.FileTransferring.FileInformation
                       {
                           FileName = fileName,
                           MD5Hash = _hashCalculator.ComputeHashForFile(filePath),
                           Version = GetFileVersion(filePath).ToString(),
                           FileStatus = Common.Contracts.FileTransferring.FileStatus.Exist
                       };
            }
            else
            {
                // A NotExist answer carries no name, hash or version. Callers must check
                // FileStatus before reading those fields.
                return new Common.Contracts.FileTransferring.FileInformation { FileStatus = Common.Contracts.FileTransferring.FileStatus.NotExist };
            }
        }

        /// <summary>
        /// Loads the recovery point, rejects it if it is incomplete or legacy, and queues a
        /// checksum check for its own agent only. The request is not marked as a nightly job, so it
        /// carries no nightly transaction id.
        /// </summary>
        public Guid ForceChecksumCheck(string recoveryPointId)
        {
            IRecoveryPoint rp = _recoveryPointsProvider.GetRecoveryPoint(recoveryPointId, true);
            // Completeness is tested before the legacy flag. An incomplete legacy point therefore
            // gets the incomplete message.
            if (!rp.IsComplete)
            {
                throw new InvalidOperationException(ExchangeLocalization.ChecksumCheckCannotBePerformedBecauseRecoveryPointIsIncomplete);
            }

            Guid agentId;
            if (rp.GetInfo().IsLegacy)
            {
                // The log gets the culture-formatted text, while the exception carries the raw
                // resource string.
                string message = SafeFormatter.Format(ExchangeLocalization.Culture, ExchangeLocalization.UnableToDoTheChecksumCheckForTheLegacyRecoveryPoint);
                _logger.Error(message);
                throw new InvalidOperationException(ExchangeLocalization.UnableToDoTheChecksumCheckForTheLegacyRecoveryPoint);
            }

            agentId = rp.AgentId;
            ChecksumCheckJobRequest request = new ChecksumCheckJobRequest
            {
                RecoveryPointId = recoveryPointId,
                AgentIds = new AgentIdsCollection { agentId }
            };
            IChecksumCheckQueueEntry entry = _checksumQueueService.EnqueueChecksumCheck(request);
            // Returns Guid.Empty when the queue service hands back no entry.
            return entry?.Id ?? Guid.Empty;
        }

        /// <summary>
        /// Delegates to the checksum queue service; nothing is cached in this class.
        /// </summary>
        public IChecksumCheckQueueEntry GetChecksumCheckQueueEntry(Guid entryId)
        {
            return _checksumQueueService.FindEntry(entryId);
        }

        /// <summary>
        /// Reads and writes go straight to the queue service on every access.
        /// </summary>
        public ChecksumCheckQueueServiceConfiguration ChecksumCheckQueueConfig
        {
            get { return _checksumQueueService.ReadConfiguration(); }
            set { _checksumQueueService.WriteConfiguration(value); }
        }

        /// <summary>
        /// Exposes the queue service's own collection as it returns it.
        /// </summary>
        public ICollection<IChecksumCheckQueueEntry> ChecksumCheckQueueContents { get { return _checksumQueueService.QueueContents; } }

        /// <summary>
        /// This method schedules mountability check for specified recovery point, throws InvalidOperationException if RP is incomplete or legacy.
        /// </summary>
        /// <param name="recoveryPointId">Recovery point id</param>
        /// <returns>Queue entry id</returns>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Any exception behavior")]
        public virtual Guid ForceMountabilityCheck(string recoveryPointId)
        {
            IRecoveryPoint rp = _recoveryPointsProvider.GetRecoveryPoint(recoveryPointId, true);
            // Here the legacy flag is tested before completeness, which CheckMountability tests
            // afterwards. This is the reverse of the order in ForceChecksumCheck, so an incomplete
            // legacy point gets the legacy message here.
            if (rp.GetInfo().IsLegacy)
            {
                string message = SafeFormatter.Format(ExchangeLocalization.Culture, ExchangeLocalization.UnableToDoTheMountabilityCheckForTheLegacyRecoveryPoint);
                _logger.Error(message);
                throw new InvalidOperationException(ExchangeLocalization.UnableToDoTheMountabilityCheckForTheLegacyRecoveryPoint);
            }

            // isForced is true here. Automatic checks started by OnRecoveryPointAdded always pass
            // false.
            IMountabilityCheckQueueEntry entry = CheckMountability(rp, true);
            // Guid.Empty stands for "no entry" when the queue service returns null.
            return entry?.Id ?? Guid.Empty;
        }

        /// <summary>
        /// Delegates to the mountability queue service.
        /// </summary>
        public IMountabilityCheckQueueEntry GetMountabilityQueueEntry(Guid entryId)
        {
            return _mountabilityQueueService.FindEntry(entryId);
        }

        /// <summary>
        /// Reads and writes go straight to the mountability queue service.
        /// </summary>
        public MountabilityCheckQueueServiceConfiguration MountabilityQueueConfig
        {
            get { return _mountabilityQueueService.ReadConfiguration(); }
            set { _mountabilityQueueService.WriteConfiguration(value); }
        }

        public ICollection<IMountabilityCheckQueueEntry> MountabilityQueueContents { get { return _mountabilityQueueService.QueueContents; } }

        /// <summary>
        /// base.Initialize runs first. The nightly descriptor then links four methods of this
        /// class: the job runner, the agent selector, and the settings getter and setter. The three
        /// booleans are passed to NightlyJobDescriptor as they stand.
        /// </summary>
        public override void Initialize()
        {
            base.Initialize();

            _nightlyJobsService.RegisterNightlyJob(
                new NightlyJobDescriptor(
                    StartChecksumCheckAsNightlyJob,
                    SelectAgentsForNightlyJob,
                    ChecksumCheckNightlyJobSettingsGetter,
                    ChecksumCheckNightlyJobSettingsSetter,
                    NightlyJobPriority.Medium,
                    new[] { NightlyJobId.ExchangeChecksumCheckJob },
                    true,
                    false,
                    true));
        }

        /// <summary>
        /// Sends the supplied credentials as the Exchange credentials, together with the agent's
        /// stored default credentials, and inspects the Exchange part of the metadata returned. It
        /// returns normally when Exchange is installed and no error details came back. The casts
        /// require the agent to also implement IAgent.
        /// </summary>
        public void VerifyCredentials(Common.Contracts.Metadata.BaseCredentials credentials, IProtectedAgent agent)
        {
            var metadata = agent.GetAgentClient().VerifyCredentials(new Common.Contracts.Metadata.MetadataCredentials
            {
                ExchangeCredentials = credentials,
                DefaultCredentials = ((IAgent)agent).Descriptor.MetadataCredentials.DefaultCredentials
            });

            // The installed check comes first, so a machine without Exchange reports "not found"
            // even when error details are also present.
            if (!metadata.ExchangeMetadata.IsExchangeInstalled)
            {
                throw new ExchangeInstanceNotFoundException(SafeFormatter.Format(ExchangeLocalization.Culture, ExchangeLocalization.ExchangeInstanceNotFound,
                                                                                 ((IAgent)agent).DisplayName));
            }
            if (metadata.ExchangeMetadata.ErrorDetails != null)
            {
                throw new CannotGetExchangeMetadataException(metadata.ExchangeMetadata.ErrorDetails.Message);
            }
        }

        /// <summary>
        /// Does nothing when the agent id isn't among the protected agents or when no handler is
        /// attached.
        /// </summary>
        public void OnChecksumChecked(Guid agentId, bool isNightlyJob)
        {
            IProtectedAgent agent;
            if (AgentsProvider.ProtectedAgents.TryGetValue(agentId, out agent))
            {
                if (ChecksumChecked != null)
                {
                    ChecksumChecked(this, new NightlyJobAgentEventArgs(agent, isNightlyJob));
                }
            }
        }

        /// <summary>
        /// A null args value is ignored, so handlers never receive null.
        /// </summary>
        public void OnRecoveryPointMountChecked(RecoveryPointMountCheckedEventArgs args)
        {
            if (args == null)
            {
                return;
            }

            // CompareExchange with null as both the new and the comparand value never changes the
            // field. It only reads the current delegate atomically, and that single copy is then
            // tested and invoked.
            EventHandler<RecoveryPointMountCheckedEventArgs> handler = Interlocked.CompareExchange(ref RecoveryPointMountChecked, null, null);
            if (handler != null)
            {
                handler(this, args);
            }
        }

        /// <summary>
        /// Returns the first running download job whose request is a DownloadExchangeDllsJobRequest
        /// and that either targets exactly this agent or uses the same Exchange version. Example: a
        /// running job for agent A with version X matches a query for agent B with version X.
        /// Requests built by UpdateExchangeDllListForAgentInternal carry exactly one agent id,
        /// which is what SingleOrDefault expects.
        /// </summary>
        public IBackgroundJob GetExchangeDllDownloadJobForAgent(Guid agentId, Common.Contracts.Metadata.Exchange.ExchangeServerVersion exchangeVersion)
        {
            var downloadJobs = _backgroundJobsProvider.GetRunningJobs<IDownloadExchangeDllsJob>();
            return downloadJobs.Select(downloadJob => new
                                                      {
                                                          downloadJob,
                                                          downloadRequest = downloadJob.Request as DownloadExchangeDllsJobRequest
                                                      })
                               .Where(a => a.downloadRequest != null && (a.downloadRequest.AgentIds.SingleOrDefault() == agentId ||
                                                                         a.downloadRequest.ExchangeServerVersion == exchangeVersion))
                               .Select(a => a.downloadJob)
                               .FirstOrDefault();
        }

        /// <summary>
        /// Lazily yields at most one recovery point per protection group of the agent. The agent's
        /// recovery points are queried again for each group. A missing protection configuration
        /// yields nothing.
        /// </summary>
        public IEnumerable<IRecoveryPoint> GetRecoveryPointsForNightlyChecksumChecking(IAgent agent)
        {
            IRecoveryPoint recoveryPointToCheckRp = null;
            AgentProtectionConfiguration configuration = agent.Configuration.OfProtection.Get();
            if (configuration != null)
            {
                foreach (var group in configuration.ProtectionGroups)
                {
                    // The group-name and volume-name conditions are tested separately, so
                    // different volume images of the same point may satisfy them.
                    var rpInProtectionGroup = _recoveryPointsProvider.QueryRecoveryPoints(agent.Id)
                                                                     .Values.Where(rp => rp.VolumeImages.Any(v => v.ProtectionGroupName == group.GroupName) &&
                                                                                         rp.VolumeImages.Any(v => v.VolumeName == group.VolumeName))
                                                                     .ToArray();
                    // Only the newest point in the group is considered. If it has no Exchange
                    // databases or is already checksum-checked, the group yields nothing, even
                    // when older points are unchecked.
                    var exchangeRp = rpInProtectionGroup.OrderByDescending(rp => rp.UtcCreateTimestamp)
                                                        .FirstOrDefault();
                    if (exchangeRp != null && exchangeRp.HasExchangeDatabases && !exchangeRp.ExchangeChecksumChecked)
                    {
                        recoveryPointToCheckRp = exchangeRp;
                        yield return recoveryPointToCheckRp;
                    }
                }
            }
        }

        /// <summary>
        /// Builds one upload request for a slave core, or returns null at any stage where nothing
        /// is left to send. The steps are: collect the Exchange versions found in the volume
        /// images, drop versions already being downloaded or uploaded, resolve the slave core, then
        /// add each DLL that isn't skipped and that the slave core lacks or holds in another build.
        /// </summary>
        public Replay.Core.Contracts.Replication.Jobs.ReplicationUploadExchangeDllsJobRequest CreateUploadExchangeDllsRequest(
            Guid slaveCoreId,
            IEnumerable<IVolumeImage> volumeImagesToTransfer)
        {
            // Distinct supported versions. The list is empty when no image carries usable Exchange
            // metadata.
            List<Common.Contracts.Metadata.Exchange.ExchangeServerVersion> versions = GetExchangeVersionsFromVolumeImages(volumeImagesToTransfer);
            if (!versions.Any())
            {
                _logger.Trace("Skipped uploading dlls to a slave core '{0}' because Exchange databases have not been found.");
                return null;
            }

            // Removes versions from the list in place, so the emptiness check below sees the
            // reduced list.
            ExcludeExchangeVersionsForRunningJobs(slaveCoreId, versions);
            if (!versions.Any())
            {
                _logger.Trace("Skipped uploading dlls to a slave core '{0}' because Exchange versions of dlls have not been set.");
                return null;
            }

            IRemoteSlaveCore slaveCore;
            // An unknown slave core id ends the method before any remote call is made.
            if (!_remoteCoresProvider.AllSlaveCores.TryGetValue(slaveCoreId, out slaveCore))
            {
                _logger.Debug("Skipped uploading dlls to a slave core '{0}' because a slave core with specified id was not found.", slaveCoreId);
                return null;
            }

            // One replication client is reused for every per-DLL query below.
            var slaveCoreClient = slaveCore.GetCoreReplicationClient();
            ReplicationUploadExchangeDllsJobRequest request = new ReplicationUploadExchangeDllsJobRequest
                                                              {
                                                                  ExchangeVersions = ExchangeVersionsHelper.ConvertCommonExchangeServerVersionToFlags(versions.ToArray()),
                                                                  SlaveCoreId = slaveCoreId
                                                              };
            //it's really weird, but the code below should work
            var volumeImage = volumeImagesToTransfer.First();
            // The first image's metadata version drives NeedSkipExchangeDll for every version and
            // DLL. The sequence is not empty here, because a version could only have been
            // collected from some image.
            Common.Contracts.Metadata.AgentMetadata metadata = volumeImage.Metadata;
            foreach (var exchangeVersion in versions)
            {
                Dictionary<string, string> exchangeDlls = ExchangeDllsHelper.GetExchangeDlls(exchangeVersion, false);
                foreach (var dll in exchangeDlls)
                {
                    // The && short-circuits, so a skipped DLL never triggers a remote query to the
                    // slave core.
                    bool needUploadDllToSlaveCore = !NeedSkipExchangeDll(dll.Key, metadata.Version) &&
                                                    NeedUploadDllToSlaveCore(slaveCoreId, slaveCoreClient, dll, exchangeVersion);
                    if (needUploadDllToSlaveCore)
                    {
                        // The key is the version's relative folder joined with the DLL file name;
                        // the value is the local full path.
                        request.DllsToUpload.Add(Path.Combine(ExchangeDllsHelper.GetExchangeDllsRelativePathForVersion(exchangeVersion), dll.Key), dll.Value);
                    }
                }
            }
            // Callers get null rather than a request with an empty DLL list.
            return request.DllsToUpload.Any() ? request : null;
        }

        /// <summary>
        /// Decides which agent should supply Exchange DLLs, then hands off to
        /// UpdateExchangeDllListForAgentInternal with the version taken from the metadata.
        /// </summary>
        public DownloadExchangeDllsJobRequest CreateDownloadExchangeDllsRequest(IProtectedAgent agent,
                                                                                Common.Contracts.Metadata.AgentMetadata metadata)
        {
            if (metadata == null ||
                metadata.ExchangeMetadata == null ||
                !metadata.ExchangeMetadata.IsExchangeInstalled ||
                !metadata.ExchangeMetadata.IsSupportedVersion ||
                !metadata.ExchangeMetadata.IsSupportedPlatform)
            {
                //agent does not have Exchange, just return
                return null;
            }

            // For database-clustered Exchange, DLLs come from a node. A cluster agent is replaced
            // by its first reachable node. A cluster node is replaced by its cluster's first
            // reachable node, which may be a different node from the one passed in.
            if (metadata.ExchangeMetadata.ExchangeServer.ClusterType == Common.Contracts.Metadata.Exchange.ExchangeClusterType.Database)
            {
                if (agent.AgentType == AgentType.Cluster)
                {
                    // Whatever node is returned is used as the source. If it is null,
                    // UpdateExchangeDllListForAgentInternal returns null.
                    agent = ((IClusterAgent)agent).GetFirstReachableNode();
                }
                else if (agent.AgentType == AgentType.ClusterNode)
                {
                    //why not?
                    IClusterAgent clusterAgent = ((IClusterNodeAgent)agent).ClusterAgent;
                    // A node with no cluster agent keeps itself as the source.
                    if (clusterAgent != null)
                    {
                        agent = clusterAgent.GetFirstReachableNode();
                    }
                }
            }
            else if ((metadata.ExchangeMetadata.ExchangeServer.ClusterType == Common.Contracts.Metadata.Exchange.ExchangeClusterType.Standalone ||
                      metadata.ExchangeMetadata.ExchangeServer.ClusterType == Common.Contracts.Metadata.Exchange.ExchangeClusterType.DataAccess) &&
                     agent.AgentType == AgentType.Cluster)
            {
                return null; //wrong: we cannot download into cluster agent as node host (Standalone or DataAccess Exchange server does not have primary SN)
            }

            var version = metadata.ExchangeMetadata.ExchangeServer.Version;
            return UpdateExchangeDllListForAgentInternal(agent, version);
        }

        /// <summary>
        /// True when any running replication or remote replication job has a child upload job whose
        /// version flags include exchangeVersion. Example: a child job flagged for two versions
        /// matches a query for either of them.
        /// </summary>
        private bool AreExchangeDllUploadJobsForVersion(Common.Contracts.Metadata.Exchange.ExchangeServerVersion exchangeVersion)
        {
            bool addDllUploadingJob = (from replicationJob in _backgroundJobsProvider.GetRunningJobs<IReplicationJob>()
                                       from job in replicationJob.ChildJobs
                                       where job is IReplicationUploadExchangeDllsJob
                                       let uploadJob = job as IReplicationUploadExchangeDllsJob
                                       where uploadJob.Request.ExchangeVersions.HasFlag(exchangeVersion)
                                       select replicationJob).Any();
            bool addRemoteDllUploadingJob = (from replicationJob in _backgroundJobsProvider.GetRunningJobs<IRemoteReplicationJob>()
                                             from job in replicationJob.ChildJobs
                                             where job is IRemoteReplicationUploadExchangeDllsJob
                                             let uploadJob = job as IRemoteReplicationUploadExchangeDllsJob
                                             where ((RemoteReplicationUploadExchangeDllsJobRequest)uploadJob.Request).ExchangeVersions.HasFlag(exchangeVersion)
                                             select replicationJob).Any();
            return addDllUploadingJob || addRemoteDllUploadingJob;
        }

        /// <summary>
        /// Removes from versions every version with a running download job for any agent, and every
        /// version inside any running remote replication upload job. Jobs are not filtered by slave
        /// core; slaveCoreId only appears in the log messages.
        /// </summary>
        private void ExcludeExchangeVersionsForRunningJobs(Guid slaveCoreId, List<Common.Contracts.Metadata.Exchange.ExchangeServerVersion> versions)
        {
            var downloadingJobs = _backgroundJobsProvider.GetRunningJobs<IDownloadExchangeDllsJob>();
            // The query is lazy. Each job's version is tested against the list as it stands when
            // the foreach below reaches that job.
            var exchangingVersionForDownloading = downloadingJobs.Select(downloadJob => new
                                                                                        {
                                                                                            downloadJob,
                                                                                            downloadRequest = downloadJob.Request as DownloadExchangeDllsJobRequest
                                                                                        })
                                                                 .Where(a => a.downloadRequest != null && versions.Contains(a.downloadRequest.ExchangeServerVersion))
                                                                 .Select(a => a.downloadRequest.ExchangeServerVersion);
            foreach (var version in exchangingVersionForDownloading)
            {
                if (versions.Contains(version))
                {
                    _logger.Debug("Skipped uploading dlls to a slave core '{0}' for Exchange versions '{1}' because download is in progress now", slaveCoreId, version.ToString());
                    // The list holds distinct versions, so removing the first occurrence removes
                    // the version entirely.
                    versions.Remove(version);
                }
            }

            var uploadingJobs = from replicationJob in _backgroundJobsProvider.GetRunningJobs<IRemoteReplicationJob>()
                                from job in replicationJob.ChildJobs
                                where job is IRemoteReplicationUploadExchangeDllsJob
                                let uploadJob = job as IRemoteReplicationUploadExchangeDllsJob
                                select ((RemoteReplicationUploadExchangeDllsJobRequest)uploadJob.Request).ExchangeVersions;

            foreach (var versionsForSlaveCore in uploadingJobs)
            {
                // The flags value is split into individual versions so each can be matched against
                // the list.
                var uploadingVersions = ExchangeVersionsHelper.ConvertFlagsToCommonExchangeServerVersions(versionsForSlaveCore);

                foreach (var version in uploadingVersions)
                {
                    if (versions.Contains(version))
                    {
                        _logger.Debug("Skipped uploading dlls to a slave core '{0}' for Exchange versions '{1}' because upload is in progress now", slaveCoreId, version.ToString());
                        versions.Remove(version);
                    }
                }
            }
        }

        /// <summary>
        /// Collects distinct Exchange versions in first-seen order from images whose metadata says
        /// Exchange is installed and supported on a supported platform. Example: images with
        /// versions A, A, B give [A, B]. An empty input gives an empty list.
        /// </summary>
        private static List<Common.Contracts.Metadata.Exchange.ExchangeServerVersion> GetExchangeVersionsFromVolumeImages(IEnumerable<IVolumeImage> volumeImages)
        {
            List<Common.Contracts.Metadata.Exchange.ExchangeServerVersion> version = new List<Common.Contracts.Metadata.Exchange.ExchangeServerVersion>();
            foreach (var v in volumeImages)
            {
                if (v.Metadata != null && v.Metadata.ExchangeMetadata != null && v.Metadata.ExchangeMetadata.ExchangeServer != null &&
                    v.Metadata.ExchangeMetadata.IsExchangeInstalled && v.Metadata.ExchangeMetadata.IsSupportedVersion && v.Metadata.ExchangeMetadata.IsSupportedPlatform)
                {
                    if (!version.Contains(v.Metadata.ExchangeMetadata.ExchangeServer.Version))
                    {
                        version.Add(v.Metadata.ExchangeMetadata.ExchangeServer.Version);
                    }
                }
            }
            return version;
        }

        /// <summary>
        /// The base class configures each agent through that agent's Exchange settings
        /// configurator.
        /// </summary>
        protected override IConfigurator<AgentExchangeServerSettings> SelectConfigurator(IAgentConfigurationController agentConfigurationController)
        {
            return agentConfigurationController.ExchangeSettings;
        }

        /// <summary>
        /// Queues a mountability check for the recovery point's own agent and returns the queue
        /// entry, which may be null. An incomplete point throws. On the automatic path that
        /// exception propagates out of the RecoveryPointAdded handler to the code raising the
        /// event.
        /// </summary>
        protected virtual IMountabilityCheckQueueEntry CheckMountability(IRecoveryPoint rp, bool isForced)
        {
            if (!rp.IsComplete)
            {
                _logger.Debug("Skipped mountability check because recovery point is incomplete");
                throw new InvalidOperationException(SafeFormatter.Format(ExchangeLocalization.Culture, ExchangeLocalization.MountabilityCheckCannotBePerformedBecauseRecoveryPointIsIncomplete));
            }

            MountabilityCheckJobRequest request = new MountabilityCheckJobRequest
                                                  {
                                                      RecoveryPointId = rp.Id,
                                                      AgentIds = new AgentIdsCollection { rp.AgentId },
                                                      IsForced = isForced
                                                  };

            return _mountabilityQueueService.EnqueueMountabilityCheck(request);
        }

        /// <summary>
        /// Routes a newly added recovery point. A monitoring proxy agent reports the point
        /// immediately. Otherwise the point is marked unchecked if the agent has automatic checks
        /// off, and is then either queued for a mountability check or reported straight away.
        /// </summary>
        private void OnRecoveryPointAdded(RecoveryPointMountCheckedEventArgs args)
        {
            IAgent agent;
            // If TryGetValue fails, agent is left null, so the settings step below is skipped for
            // unknown agents.
            if (AgentsProvider.AllKnownAgents.TryGetValue(args.RecoveryPoint.AgentId, out agent) && agent.AgentType == AgentType.ExchangeMonitoringServiceProxy)
            {
                //recovery point restore on MonitoringServiceProxy is in progress. Do not start mountability or checksum checking
                OnRecoveryPointMountChecked(args);
                return;
            }

            if (agent != null)
            {
                if (!agent.Configuration.ExchangeSettings.Get().EnableAutomaticMountabilityCheck)
                {
                    // This must run before RequiresMountabilityCheck, which reads the headers
                    // back. When every Exchange component is marked disabled, that check returns
                    // false and the event is raised at once.
                    ApplyForEachExchangeComponents(args.RecoveryPoint, x => x.CheckingDisabled = true);
                }
            }
            if (RequiresMountabilityCheck(args.RecoveryPoint))
            {
                // The returned entry is not used, and RecoveryPointMountChecked is not raised on
                // this branch.
                CheckMountability(args.RecoveryPoint, args.IsForced);
            }
            else
            {
                OnRecoveryPointMountChecked(args);
            }
        }

        /// <summary>
        /// Cancels pending mountability queue entries for every recovery point of a deleted agent.
        /// Checksum queue entries are left as they are.
        /// </summary>
        private void OnAgentDeleted(IAgent agent, bool? deleteRecoveryPoints)
        {
            // Only an explicit false skips the cancellation. Example: null cancels, true cancels,
            // false returns here.
            if (deleteRecoveryPoints.HasValue && !deleteRecoveryPoints.Value)
            {
                return;
            }

            //cancel mountability checks for RP that already deleted
            foreach (var entry in _recoveryPointsProvider.QueryRecoveryPoints(agent.Id)
                                                         .Values
                                                         .Select(recoveryPoint => _mountabilityQueueService.FindEntryByRecoveryPoint(recoveryPoint.Id))
                                                         .Where(entry => entry != null))
            {
                entry.Cancel();
            }
        }

        /// <summary>
        /// Runs the action on the Exchange components of each volume image header. The update
        /// callback returns true only when it applied the action, and false for images with no
        /// Exchange databases.
        /// </summary>
        private static void ApplyForEachExchangeComponents(IRecoveryPoint recoveryPoint, Action<ExchangeComponents> action)
        {
            foreach (IVolumeImage volumeImage in recoveryPoint.VolumeImages)
            {
                volumeImage.UpdateHeader(header =>
                                         {
                                             var components = header.VolumeImageComponents;
                                             if (components != null && components.HasExchangeDatabases)
                                             {
                                                 action(components.ExchangeComponents);
                                                 return true;
                                             }
                                             return false;
                                         });
            }
        }

        /// <summary>
        /// Returns false when the point already carries the MountVerify state flag or any image was
        /// restored from an archive. Otherwise it returns true as soon as one image header shows
        /// Exchange databases with checking not disabled.
        /// </summary>
        private static bool RequiresMountabilityCheck(IRecoveryPoint recoveryPoint)
        {
            if (recoveryPoint.State.HasFlag(RecoveryPointComponentStates.MountVerify))
            {
                return false;
            }

            // A single archived image is enough to skip the check for the whole point.
            if (recoveryPoint.VolumeImages.Any(vi => vi.Header.ReplayInfo.RestoredFromArchive))
            {
                return false;
            }

            bool result = false;

            foreach (IVolumeImage volumeImage in recoveryPoint.VolumeImages)
            {
                VolumeImageComponents components = volumeImage.ReadHeader().VolumeImageComponents;
                if (components != null && components.HasExchangeDatabases && !components.ExchangeComponents.CheckingDisabled)
                {
                    result = true;
                    break;
                }
            }
            return result;
        }

        /// <summary>
        /// Returns a download request for the DLLs the agent holds in a newer or different build,
        /// or null. Null comes back when the agent is null, nothing needs downloading, a matching
        /// download or upload job is already running, or any step throws. Exceptions, including
        /// failed calls to the agent, are logged here and never reach the caller.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "No, I don't want to break anything due to my exception")]
        private DownloadExchangeDllsJobRequest UpdateExchangeDllListForAgentInternal(IProtectedAgent protectedAgent,
                                                                                     Common.Contracts.Metadata.Exchange.ExchangeServerVersion exchangeVersion)
        {
            try
            {
                if (protectedAgent == null)
                {
                    return null;
                }
                // Stays null when the DLL list is empty, so that path falls through to the final
                // return null.
                DownloadExchangeDllsJobRequest downloadExchangeDllsJobRequest = null;

                IDictionary<string, string> exchangeDllsToDownload = GetExchangeDllsToDownload(exchangeVersion, protectedAgent);

                if (exchangeDllsToDownload.Any())
                {
                    downloadExchangeDllsJobRequest = new DownloadExchangeDllsJobRequest
                                                     {
                                                         ExchangeServerVersion = exchangeVersion,
                                                         AgentIds = new AgentIdsCollection { protectedAgent.Id }, //to inherit this agent throttling settings
                                                         RealAgentId = protectedAgent.Id
                                                     };

                    foreach (var dllToDownload in exchangeDllsToDownload)
                    {
                        //no file on disk or file has outdated version, set it for downloading
                        downloadExchangeDllsJobRequest.DllsToDownload.Add(dllToDownload.Key, dllToDownload.Value);
                    }
                    // Only the job-existence check and the return run under the lock; building the
                    // DLL list above runs outside it.
                    lock (_downloadJobCheckLock)
                    {
                        if (GetExchangeDllDownloadJobForAgent(protectedAgent.Id, exchangeVersion) == null &&
                            !AreExchangeDllUploadJobsForVersion(exchangeVersion))
                        {
                            return downloadExchangeDllsJobRequest;
                        }
                        _logger.Debug("Skipping update Exchange dlls for agent '{0}' since download or upload job is in progress now", protectedAgent.Id);
                        return null;
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.ErrorException(ex, "Error occurred trying to initiate Exchange DLLs download");
            }

            return null;
        }

        /// <summary>
        /// new Version(string) throws when the file has no version resource or the string isn't two
        /// to four numeric parts. Example: "15.0.1497.2" parses; null does not.
        /// </summary>
        private static Version GetFileVersion(string filePath)
        {
            System.Diagnostics.FileVersionInfo fileVersionInfo = System.Diagnostics.FileVersionInfo.GetVersionInfo(filePath);
            return new Version(fileVersionInfo.FileVersion);
        }

        /// <summary>
        /// Decides, per DLL for the version, whether this core should fetch the agent's copy. A DLL
        /// that is missing locally, or whose local version can't be read, is fetched. Otherwise the
        /// agent's version decides: if it is newer the DLL is fetched, if equal the MD5 hashes are
        /// compared, if older the local copy is kept. Example: local 15.0.1 against agent 15.0.2
        /// means download.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "That's by design")]
        private IDictionary<string, string> GetExchangeDllsToDownload(
            Common.Contracts.Metadata.Exchange.ExchangeServerVersion exchangeServerVersion,
            IProtectedAgent agent)
        {
            var result = new Dictionary<string, string>();

            var dlls = ExchangeDllsHelper.GetExchangeDlls(exchangeServerVersion, false);

            foreach (var dll in dlls)
            {
                bool needDownloadFile = false;

                // Agent information is requested again for each DLL, and the skip rule is applied
                // before any file access or remote call.
                if (NeedSkipExchangeDll(dll.Key, agent.GetInfo().Version))
                {
                    continue;
                }

                if (File.Exists(dll.Value)) //if file has found on MC
                {
                    Version versionInLocalFile = null;
                    try
                    {
                        versionInLocalFile = GetFileVersion(dll.Value);
                    }
                    catch (Exception ex)
                    {
                        _logger.DebugException(ex,
                                               "Error occurred when getting file '{0}' version. A new file will be downloaded from agent '{1}'.",
                                               dll.Value,
                                               agent.DisplayName);
                        needDownloadFile = true;
                    }

                    if (!needDownloadFile)
                    {
                        Common.Contracts.FileTransferring.FileInformation agentDllInfo = GetAgentExchangeDllInfo(agent, dll.Key);

                        // An agent reply whose version string doesn't parse throws here and ends
                        // the whole method. The exception reaches
                        // UpdateExchangeDllListForAgentInternal, which logs it and returns null.
                        Version agentVersion = new Version(agentDllInfo.Version);
                        if (versionInLocalFile < agentVersion)
                        {
                            needDownloadFile = true;
                        }
                        else if (versionInLocalFile == agentVersion)
                        {
                            //version is equal - check MD5
                            string localDllHash = _hashCalculator.ComputeHashForFile(dll.Value);

                            string agentDllHash = agentDllInfo.MD5Hash;
                            // Plain ordinal string comparison, so the two hashes must match
                            // exactly, including letter case.
                            if (localDllHash != agentDllHash)
                            {
                                //file other that on agent - download it
                                needDownloadFile = true;
                            }
                        }
                    }
                }
                else
                {
                    //file does not exist - download
                    needDownloadFile = true;
                }

                if (needDownloadFile)
                {
                    result.Add(dll.Key, dll.Value);
                }
            }

            return result;
        }

        /// <summary>
        /// Returns true when the slave core lacks the DLL or can't be queried. Otherwise it
        /// compares the local version with the slave's: a newer local version means upload, an
        /// equal version means upload only if the MD5 hashes differ, and an older local version
        /// means no upload. Example: local 15.0.3 against slave 15.0.2 means upload.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "That's by design")]
        private bool NeedUploadDllToSlaveCore(Guid slaveCoreId,
                                              ICoreReplicationClient slaveCoreClient,
                                              KeyValuePair<string, string> dll,
                                              Common.Contracts.Metadata.Exchange.ExchangeServerVersion exchangeServerVersion)
        {
            bool result = false;

            Common.Contracts.FileTransferring.FileInformation slaveCoreDllInfo = null;
            try
            {
                slaveCoreDllInfo = slaveCoreClient.GetFileInfoForExchangeDll(dll.Key, exchangeServerVersion);
                if (slaveCoreDllInfo.FileStatus == Common.Contracts.FileTransferring.FileStatus.NotExist)
                {
                    result = true;
                }
            }
            catch (Exception ex)
            {
                // A failed query counts as "needs upload", so network errors lead to resending the
                // file rather than skipping it.
                _logger.DebugException(ex, "Error occurred trying to get Exchange DLL '{0}' info from remote slave core '{1}'", dll.Key, slaveCoreId);
                result = true;
            }

            // Reached only when the slave returned an answer other than NotExist. Errors reading
            // the local version here are not caught and propagate to
            // CreateUploadExchangeDllsRequest's caller.
            if (!result)
            {
                //compare version in MC and slave core
                Version localDllVersion = GetFileVersion(dll.Value);

                // A slave answer whose version string doesn't parse throws from here.
                Version slaveDllVersion = new Version(slaveCoreDllInfo.Version);

                if (localDllVersion > slaveDllVersion)
                {
                    result = true;
                }
                else if (localDllVersion == slaveDllVersion)
                {
                    //same versions - need to compare MD5
                    string localDllHash = _hashCalculator.ComputeHashForFile(dll.Value);

                    string slaveDllHash = slaveCoreDllInfo.MD5Hash;
                    if (localDllHash != slaveDllHash)
                    {
                        result = true; //file other that on slave core - upload it
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// A blocking remote call that can't be cancelled.
        /// </summary>
        private static Common.Contracts.FileTransferring.FileInformation GetAgentExchangeDllInfo(IProtectedAgent agent, string fileName)
        {
            return agent.GetAgentClient().GetExchangeDllInfo(fileName, CancellationToken.None);
        }

        /// <summary>
        /// Lazily yields the protected agents whose metadata reports Exchange installed. Cached
        /// metadata is tried first; when it is null, the latest metadata from the agent's recovery
        /// points is used.
        /// </summary>
        private IEnumerable<Guid> SelectAgentsForNightlyJob(NightlyJobId? nightlyJobId)
        {
            foreach (IProtectedAgent agent in AgentsProvider.ProtectedAgents.Values)
            {
                Common.Contracts.Metadata.AgentMetadata metadata = agent.GetCachedMetadata(false) ??
                                                                     _agentsRecoveryPointsProvider.GetLatestMetadataFromRecoveryPoints(agent.Id, true);

                if (metadata != null && metadata.IsExchangeInstalled)
                {
                    yield return agent.Id;
                }
            }
        }

        /// <summary>
        /// Runs the nightly checksum check. Agents covered by an active rollup job wait for a later
        /// pass. Every other agent is handled in turn: one check is queued per recovery point from
        /// GetRecoveryPointsForNightlyChecksumChecking, or a skipped event is raised if there are
        /// none, and the method then waits until no queued entry is still Waiting. It returns the
        /// ids of the checksum jobs attached to the queued entries, not agent ids.
        /// </summary>
        [SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity", Justification = "That's by design")]
        [SuppressMessage("Microsoft.Maintainability", "CA1506: Avoid excessive class coupling", Justification = "That's by design")]
        private IEnumerable<Guid> StartChecksumCheckAsNightlyJob(CancellationToken cancellationToken, Guid nightlyJobTransactionId, IEnumerable<Guid> agents)
        {
            // A private copy, so removing handled agents never touches the caller's sequence.
            List<Guid> agentsWhichNeedToListForChecksum = agents.ToList();

            // Collects entries for every agent in this run, so each wait below also covers entries
            // queued for earlier agents.
            List<IChecksumCheckQueueEntry> checksumCheckQueueEntries = new List<IChecksumCheckQueueEntry>();

            // The outer loop ends when every agent has been handled or cancellation is requested.
            // Agents held back by an active rollup job are retried on a later pass, after the
            // one-second sleep below. A rollup that never ends keeps this method running until
            // cancellation.
            while (agentsWhichNeedToListForChecksum.Any() && !cancellationToken.IsCancellationRequested)
            {
                // Rebuilt on each pass, so an agent becomes eligible once its rollup job is no
                // longer active.
                List<Guid> agentsIdsWhatAreInProcess = new List<Guid>();

                //Get all agents which are in process now by rollup
                //To prevent run checksum check when rollup is in process
                var rollupJobUnits = _backgroundJobsProvider.GetActiveJobs<IRollupJob>().Select(x => x.Id).ToList();
                foreach (var rollupJobUnit in rollupJobUnits)
                {
                    agentsIdsWhatAreInProcess.AddRange(_backgroundJobsProvider.GetInfoById(rollupJobUnit).Request.AgentIds.ToList());
                }

                //Filter which agents waiting for checksum check
                var agentsWithoutRollup =
                    agentsWhichNeedToListForChecksum.Where(x => !agentsIdsWhatAreInProcess.Contains(x)).ToList();

                while (agentsWithoutRollup.Any() && !cancellationToken.IsCancellationRequested)
                {
                    Guid agentId = agentsWithoutRollup.First();
                    // The indexer throws KeyNotFoundException if the agent is no longer known.
                    IAgent agent = AgentsProvider.AllKnownAgents[agentId];
                    bool hasRecoveryPoints = false;
                    foreach (IRecoveryPoint recoveryPoint in GetRecoveryPointsForNightlyChecksumChecking(agent))
                    {
                        hasRecoveryPoints = true;
                        ChecksumCheckJobRequest request = new ChecksumCheckJobRequest
                                                          {
                                                              RecoveryPointId = recoveryPoint.Id,
                                                              AgentIds = new AgentIdsCollection { agent.Id },
                                                              NightlyJobTransactionId = nightlyJobTransactionId,
                                                              IsNightlyJob = true
                                                          };

                        IChecksumCheckQueueEntry entry = _checksumQueueService.EnqueueChecksumCheck(request);

                        checksumCheckQueueEntries.Add(entry);
                    }

                    // One skipped event per agent that had no recovery point to check.
                    if (!hasRecoveryPoints)
                    {
                        GenerateNightlyChecksumCheckSkippedForAgentsEvent(agent.Id);
                    }
                    
                    //Wait for all queue entries till they are checked, otherwise entries will be canceled
                    while (checksumCheckQueueEntries.Any(check => check.Status == ChecksumCheckQueueEntryStatus.Waiting))
                    {
                        // WaitOne returns true when cancellation is signalled within the second,
                        // which ends the wait. On timeout it returns false and the statuses are
                        // checked again.
                        if (cancellationToken.WaitHandle.WaitOne(1000))
                        {
                            _logger.Warn("Several checksum check queue entries are still present in the queue '{0}'. Stop waiting for them due to cancellation request.",
                                         string.Join(", ", checksumCheckQueueEntries
                                                                .Where(check => check.Status == ChecksumCheckQueueEntryStatus.Waiting)
                                                                .Select(e => "Job id:" + e.Id + " RP id:" + e.RecoveryPointId)));
                            break;
                        }
                    }

                    // The agent is removed even after a cancelled wait. The loop conditions then
                    // stop further work.
                    agentsWhichNeedToListForChecksum.Remove(agentId);
                    agentsWithoutRollup.Remove(agentId);

                }

                // Thread.Sleep doesn't watch the token, so cancellation is noticed up to a second
                // later.
                Thread.Sleep(TimeSpan.FromSeconds(1));
            }

            // Entries that never got a checksum job are left out.
            var checksumCheckStartedForAgents = checksumCheckQueueEntries
                                    .Where(check => check.ChecksumCheckJob != null)
                                    .Select(check => check.ChecksumCheckJob.Id).ToList();

            return checksumCheckStartedForAgents;
        }

        /// <summary>
        /// The event details carry the agent id and the ChecksumCheckHasPerformed resource text.
        /// </summary>
        private void GenerateNightlyChecksumCheckSkippedForAgentsEvent(Guid agent)
        {
            _eventGenerator.GenerateEvent<NightlyChecksumCheckSkippedEvent, NightlyChecksumCheckSkippedEventDetailsInfo>(
                new NightlyChecksumCheckSkippedEventDetailsInfo(agent, ExchangeLocalization.ChecksumCheckHasPerformed));
            
        }

        /// <summary>
        /// With a real agent id, builds settings from that agent's EnableNightlyChecksumCheck flag;
        /// only IsNightlyJobEnabled is filled in. Guid.Empty reads the stored global settings
        /// instead. An unknown agent id throws from the indexer.
        /// </summary>
        private NightlySettings ChecksumCheckNightlyJobSettingsGetter(NightlyJobId nightlyJobId, Guid agentId)
        {
            if (agentId != Guid.Empty)
            {
                var result = new ChecksumCheckSettings
                             {
                                 IsNightlyJobEnabled = AgentsProvider.AllKnownAgents[agentId].Configuration.ExchangeSettings.Get().EnableNightlyChecksumCheck
                             };
                return result;
            }
            else
            {
                return ConfigurationService.ReadSingleSetting<ChecksumCheckSettings>(ChecksumCheckNightlyJobConfigurationName);
            }
        }

        /// <summary>
        /// Mirrors the getter. A real agent id writes IsNightlyJobEnabled into that agent's
        /// Exchange settings. Guid.Empty stores the global settings, cast to ChecksumCheckSettings,
        /// which throws InvalidCastException for any other settings type.
        /// </summary>
        private void ChecksumCheckNightlyJobSettingsSetter(NightlyJobId nightlyJobId, Guid agentId, NightlySettings settings)
        {
            if (agentId != Guid.Empty)
            {
                AgentsProvider.AllKnownAgents[agentId].Configuration.ExchangeSettings.Change(
                    serverSettings => serverSettings.EnableNightlyChecksumCheck = settings.IsNightlyJobEnabled, true);
            }
            else
            {
                ConfigurationService.WriteSingleSetting(ChecksumCheckNightlyJobConfigurationName, (ChecksumCheckSettings)settings);
            }
        }

        /// <summary>
        /// True only for Microsoft.Exchange.Data.Common.dll, in any letter case, when the agent
        /// version's major number is 5. Example: agent 5.2.0 skips it; agent 6.0 keeps it. The
        /// &amp;&amp; short-circuits, so other DLL names never read agentVersion.
        /// </summary>
        private static bool NeedSkipExchangeDll(string dllName, Version agentVersion)
        {
            bool skipMicrosoftExchangeDataCommonLibrary = string.Equals(dllName, MicrosoftExchangeDataCommonLibrary, StringComparison.OrdinalIgnoreCase) &&
                                                          agentVersion.Major == 5;

            return skipMicrosoftExchangeDataCommonLibrary;
        }
    }
}
