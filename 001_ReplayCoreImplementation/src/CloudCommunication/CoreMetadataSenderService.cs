/*
 * Periodically builds a snapshot of the core (metadata, settings, scheduler state, agent ids and
 * per-repository statistics), serializes it with DataContractSerializer, Deflate-compresses it and
 * sends it over a lazily created cloud channel, then sends one compressed package per agent. A
 * System.Threading.Timer drives the sends, and it is started only when cloud communication is
 * enabled, the privacy policy allows data analysis, and the license key is valid with phone-home
 * on. Configuration, privacy-policy and group-key events stop the timer and start it again if
 * those conditions still hold. A monitor lock stops sends from overlapping, and the cancellation
 * source created with the timer gates every send.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.Serialization;
using System.Threading;
using Cloud.Common.Contracts.OnPremiseApps;
using Replay.Common.Contracts.Metadata;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.CloudCommunication;
using Replay.Core.Contracts.Licensing;
using Replay.Core.Contracts.Metadata;
using Replay.Core.Contracts.Metadata.Cache;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Contracts.Repositories;
using Replay.Core.Contracts.Settings;
using Replay.Core.Implementation.CloudCommunication.Helpers;
using Replay.ServiceHost.Contracts.Services;
using Replay.ServiceHost.Implementation.Services;

namespace Replay.Core.Implementation.CloudCommunication
{
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling",
        Justification = "As designed.")]
    public class CoreMetadataSenderService : BaseService, ICoreMetadataSenderService
    {
        private static readonly Replay.Logging.ILogger Logger = Replay.Logging.LoggerFactory.Instance.GetCurrentClassLogger();
        /// <summary>
        /// Taken with TryEnter, so a tick or manual call that arrives while a send is still running
        /// is dropped rather than queued.
        /// </summary>
        private readonly object _timerOverlapLock = new object();
        /// <summary>
        /// Created on first use, and the cloud certificate is fetched at that moment.
        /// PublicationOnly lets concurrent first callers each build a channel, keeps one of them,
        /// and does not cache a failed creation, so the next send retries.
        /// </summary>
        private readonly Lazy<IOnPremiseCoreMetadataService> _onPremiseCoreMetadataServiceServiceChannel;
        private readonly IMetadataCacheService _metadataCacheService;
        private readonly ICoreSettingsService _coreSettingsService;
        private readonly IAgentsProvider _agentsProvider;
        private readonly IRepositoriesProvider _repositoriesProvider;
        private readonly ICloudCommunicationConfigurationService _cloudCommunicationConfigurationService;
        private readonly ILicenseService _licenseService;
        private readonly IBackgroundJobService _backgroundJobService;
        private readonly IRecoveryPointsProvider _recoveryPointsProvider;

        /// <summary>
        /// Cached copy of the configuration flag, set by Initialize and by OnConfigurationChanged;
        /// ShouldProcessMetadata reads this copy and not the configuration service.
        /// </summary>
        private bool _cloudCommunicationEnabled;
        /// <summary>
        /// Period between timer ticks, converted from MetadataSendTimeout minutes; it is fixed into
        /// the timer when the timer is created.
        /// </summary>
        private TimeSpan _sendCoreMetadataPeriod;
        private Timer _sendCoreMetadataTimer;
        /// <summary>
        /// Null, or already cancelled, means sending is off. It is created together with the timer
        /// and cancelled and disposed in DisposeTimer; its token is also passed to live agent
        /// metadata queries.
        /// </summary>
        private CancellationTokenSource _sendCoreMetadataTimerCancellation;

        public CoreMetadataSenderService(
            global::Cloud.Common.Communication.Wcf.ICloudChannelFactory<IOnPremiseCoreMetadataService> onPremiseCoreMetadataServiceChannelFactory,
            IMetadataCacheService metadataCacheService,
            ICoreSettingsService coreSettingsService,
            IAgentsService agentsService,
            IRepositoriesProvider repositoriesProvider,
            IRecoveryPointsProvider recoveryPointsProvider,
            ICloudCertificateService cloudCertificateService,
            ICloudCommunicationConfigurationService cloudCommunicationConfigurationService,
            ILicenseService licenseService,
            IBackgroundJobService backgroundJobService)
        {
            _onPremiseCoreMetadataServiceServiceChannel =
                new Lazy<IOnPremiseCoreMetadataService>(
                    () => onPremiseCoreMetadataServiceChannelFactory.CreateChannel(
                        cloudCertificateService.GetCloudCertificate(CancellationToken.None)),
                    LazyThreadSafetyMode.PublicationOnly);
            _metadataCacheService = metadataCacheService;
            _coreSettingsService = coreSettingsService;
            // The agents provider is taken once here and reused for every send.
            _agentsProvider = agentsService.AgentsProvider;
            _repositoriesProvider = repositoriesProvider;
            _cloudCommunicationConfigurationService = cloudCommunicationConfigurationService;
            _licenseService = licenseService;
            _backgroundJobService = backgroundJobService;
            _recoveryPointsProvider = recoveryPointsProvider;
        }

        /// <summary>
        /// All four conditions must hold. The &amp;&amp; chain short-circuits, so the license
        /// service is not queried while cloud communication is disabled.
        /// </summary>
        private bool ShouldProcessMetadata
        {
            get
            {
                return _cloudCommunicationEnabled &&
                       _licenseService.GetPrivacyPolicy() == PrivacyPolicy.AllowCyrivoDataAnalysis &&
                       _licenseService.IsKeySpecifiedAndValid && _licenseService.IsPhoneHomeEnable;
            }
        }

        public override void Initialize()
        {
            base.Initialize();

            // Both values are read before ShouldProcessMetadata so the first decision and the
            // first timer use the current configuration. For example, a MetadataSendTimeout of 60
            // gives a 60-minute period.
            _cloudCommunicationEnabled = _cloudCommunicationConfigurationService.IsCloudCommunicationEnabled;
            _sendCoreMetadataPeriod = TimeSpan.FromMinutes(_cloudCommunicationConfigurationService.MetadataSendTimeout);

            if (ShouldProcessMetadata)
            {
                StartProcessingMetadata();
            }

            // Handlers are attached after the initial start; each of them goes through
            // RestartProcessing.
            _cloudCommunicationConfigurationService.ConfigurationChanged += OnConfigurationChanged;
            _licenseService.PrivacyPolicyChanged += OnPrivacyPolicyChanged;
            _licenseService.GroupKeyHasBeenChanged += OnGroupKeyHasBeenChanged;
        }

        /// <summary>
        /// Shared entry point for timer ticks and manual calls. If another send holds the lock, it
        /// returns at once without sending or reporting it. A null or empty agentIdsToSend means
        /// every agent is sent.
        /// </summary>
        public void SendCoreMetadataToPortal(AgentIdsCollection agentIdsToSend = null)
        {
            if (System.Threading.Monitor.TryEnter(_timerOverlapLock))
            {
                try
                {
                    SendCoreMetadataToPortalInternal(agentIdsToSend);
                }
                finally
                {
                    System.Threading.Monitor.Exit(_timerOverlapLock);
                }
            }
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Usage",
            "CA2213:DisposableFieldsShouldBeDisposed",
            MessageId = "_sendCoreMetadataTimerCancellation", Justification = "As designed")]
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Handlers are detached before the timer is stopped, so no event can restart
                // processing once disposal has begun.
                _cloudCommunicationConfigurationService.ConfigurationChanged -= OnConfigurationChanged;
                _licenseService.PrivacyPolicyChanged -= OnPrivacyPolicyChanged;
                _licenseService.GroupKeyHasBeenChanged -= OnGroupKeyHasBeenChanged;

                StopProcessingMetadata();
            }

            base.Dispose(disposing);
        }

        private void StopProcessingMetadata()
        {
            DisposeTimer();
        }

        /// <summary>
        /// Order matters: the source is cancelled first so a running send stops at its next check.
        /// Timer.Dispose(WaitHandle) then signals when queued callbacks have finished, and the wait
        /// is capped at 5 seconds, after which disposal continues anyway. Only then is the source
        /// disposed.
        /// </summary>
        private void DisposeTimer()
        {
            if (_sendCoreMetadataTimerCancellation != null)
            {
                _sendCoreMetadataTimerCancellation.Cancel();
            }

            if (_sendCoreMetadataTimer != null)
            {
                using (var waitHandle = new ManualResetEvent(false))
                {
                    _sendCoreMetadataTimer.Dispose(waitHandle);
                    waitHandle.WaitOne(TimeSpan.FromSeconds(5));
                    _sendCoreMetadataTimer = null;
                }
            }

            if (_sendCoreMetadataTimerCancellation != null)
            {
                _sendCoreMetadataTimerCancellation.Dispose();
                _sendCoreMetadataTimerCancellation = null;
            }
        }

        /// <summary>
        /// The new values are cached first and then applied by restarting, because a running timer
        /// keeps the period it was created with.
        /// </summary>
        private void OnConfigurationChanged(object sender, CloudCommunicationConfigurationEventArgs newConfiguration)
        {
            _cloudCommunicationEnabled = newConfiguration.CloudCommunicationConfiguration.IsCloudCommunicationEnabled;
            _sendCoreMetadataPeriod =
                TimeSpan.FromMinutes(newConfiguration.CloudCommunicationConfiguration.MetadataSendTimeout);

            RestartProcessing();
        }

        private void OnGroupKeyHasBeenChanged(object sender, LicenseKeyChangedEventArgs licenseKeyChangedEventArgs)
        {
            RestartProcessing();
        }

        private void OnPrivacyPolicyChanged(object sender, PrivacyPolicyChangedEventArgs privacyPolicyChangedEventArgs)
        {
            RestartProcessing();
        }

        /// <summary>
        /// Both branches stop the current timer. This ensures StartProcessingMetadata never
        /// replaces a live timer and cancellation source without disposing them.
        /// </summary>
        private void RestartProcessing()
        {
            if (ShouldProcessMetadata)
            {
                StopProcessingMetadata();
                StartProcessingMetadata();
            }
            else
            {
                StopProcessingMetadata();
            }
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design",
            "CA1031:DoNotCatchGeneralExceptionTypes",
            Justification = "As designed.")]
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling",
            Justification = "It's ok.")]
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Usage", "CA2202:Do not dispose objects multiple times", Justification = "As designed.")]
        private void SendCoreMetadataToPortalInternal(AgentIdsCollection agentIdsToSend = null)
        {
            // Returns when the timer was never started or is stopping. This also makes a manual
            // SendCoreMetadataToPortal call a no-op while processing is off.
            if (_sendCoreMetadataTimerCancellation == null || _sendCoreMetadataTimerCancellation.IsCancellationRequested)
                return;

            Logger.Debug("Start sending metadata to portal.");
            // Built once per send. Its CoreMetadata.CoreId is reused for every agent package
            // below. AgentsIds is a deferred Select, so it is enumerated when the object is
            // serialized.
            var bulkCoreData = new BulkCoreData
            {
                CoreMetadata = _metadataCacheService.GetCoreMetadata(),
                CoreSettings = ((IConfigurableService<CoreSettings>)_coreSettingsService).ReadConfiguration(),
                SchedulerState = _backgroundJobService.State,
                AgentsIds = _agentsProvider.AllAgents.Values.Select(x => x.Id),
                BulkRepositoriesData = GetBulkRepositoriesData(),
                PortalClientVersion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version
            };

            var bulkCoreDataSerializer = new DataContractSerializer(bulkCoreData.GetType());

            using (var originalStream = new MemoryStream())
            {
                bulkCoreDataSerializer.WriteObject(originalStream, bulkCoreData);
                originalStream.Position = 0;
                using (var compressedStream = new MemoryStream())
                {
                    // leaveOpen is true so disposing the DeflateStream writes the final compressed
                    // block without closing compressedStream. The using block must end before the
                    // position is reset and the stream is sent, or the payload would be
                    // incomplete.
                    using (var compressor = new DeflateStream(compressedStream, CompressionMode.Compress, true))
                    {
                        originalStream.CopyTo(compressor);
                    }
                    compressedStream.Position = 0;
                    // The first access to Value creates the channel. An exception here leaves this
                    // method before any agent is sent; the timer path logs it.
                    _onPremiseCoreMetadataServiceServiceChannel.Value.SendCoreMetadata(compressedStream);
                }
            }

            Logger.Debug("Core metadata has been sent successfully.");

            Logger.Debug("Start sending Agents metadata to portal.");

            IEnumerable<IAgent> agents = _agentsProvider.AllAgents.Values;
            // Example: with agents A and B and agentIdsToSend containing only A, only A is sent;
            // an empty collection falls back to all agents.
            IEnumerable<IAgent> agentsEnumeration = agentIdsToSend != null && agentIdsToSend.Any()
                ? agents.Where(x => agentIdsToSend.Contains(x.Id))
                : agents;

            foreach (var agent in agentsEnumeration)
            {
                // Checked before each agent, so stopping processing ends the loop between agents
                // rather than after the whole list.
                if (_sendCoreMetadataTimerCancellation == null || _sendCoreMetadataTimerCancellation.IsCancellationRequested)
                    return;

                // Each agent is wrapped on its own, so one failing agent is logged and the rest
                // are still sent.
                try
                {
                    SendAgentMetadata(agent, bulkCoreData);
                }
                catch (Exception exception)
                {
                    Logger.WarnException(exception, "Failed to send agent metadata to portal. Agent id: {0}", agent.Id);
                }
            }

            Logger.Debug("Finish sending Agents metadata to portal.");
        }

        private void StartProcessingMetadata()
        {

            _sendCoreMetadataTimerCancellation = new CancellationTokenSource();
            // The first tick comes after half a period, then every full period. For example, a
            // 60-minute period fires at 30, 90 and 150 minutes. With a zero timeout, both values
            // are zero, so the timer fires once immediately and never repeats.
            _sendCoreMetadataTimer = new Timer(SendCoreMetadataToPortalByTimer, null, new TimeSpan(_sendCoreMetadataPeriod.Ticks / 2), _sendCoreMetadataPeriod);
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design",
            "CA1031:DoNotCatchGeneralExceptionTypes",
            Justification = "Should not fail here.")]
        private void SendCoreMetadataToPortalByTimer(object state)
        {
            try
            {
                SendCoreMetadataToPortal();
            }
            catch (Exception exception)
            {
                ExceptionHandling.LogException(Logger, exception, "send Core metadata to portal");
            }
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design",
            "CA1031:DoNotCatchGeneralExceptionTypes",
            Justification = "As designed")]
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Usage",
            "CA2202:Do not dispose objects multiple times", Justification = "As designed")]
        private void SendAgentMetadata(IAgent agent, BulkCoreData bulkCoreData)
        {
            Logger.Debug(string.Format(CultureInfo.InvariantCulture, "Start sending Agent metadata to portal. Agent id: {0}.", agent.Id));

            var agentDetails = agent.GetDetails();

            // Agents without details are skipped entirely; nothing is sent for them.
            if (agentDetails == null)
            {
                Logger.Debug("Could not get agent details for agent with id:{0}", agent.Id);
                return;
            }

            var bulkAgentData = new BulkAgentData
            {
                CoreId = bulkCoreData.CoreMetadata.CoreId,
                ProtectedDataBytes = agentDetails.Info.ProtectedDataBytes,
                AgentDetailsInfo = agentDetails
            };

            // Metadata is resolved by fallback: first the value already in the details, then the
            // agent's cached metadata, then a live query, then the newest recovery point. Each
            // failure is logged at debug level and swallowed, so the package is still sent,
            // possibly with null metadata.
            if (bulkAgentData.AgentDetailsInfo.Metadata == null)
            {
                try
                {
                    // The live query runs only when the cache returns null. It uses the sender's
                    // token, so stopping processing can cancel it.
                    bulkAgentData.AgentDetailsInfo.Metadata = agent.GetCachedMetadata(false) ??
                                                              agent.GetMetadata(
                                                                  _sendCoreMetadataTimerCancellation.Token);
                }
                catch
                {
                    Logger.Debug("Could not get current agent metadata for agent with id:{0}. Most of all, agent is offline.", agent.Id);
                }
            }

            if (bulkAgentData.AgentDetailsInfo.Metadata == null)
            {
                try
                {
                    Logger.Debug("Sending metadata for agent with id:{0} from last recovery point.", agent.Id);

                    // The newest recovery point is chosen by UtcCreateTimestamp. First throws when
                    // the agent has no recovery points or the point has no volume images; the
                    // catch below handles that.
                    var lastRecoveryPoint = _recoveryPointsProvider.QueryRecoveryPoints(bulkAgentData.AgentDetailsInfo.Info.Id, true, false).Values.OrderByDescending(x => x.UtcCreateTimestamp).First();
                    bulkAgentData.AgentDetailsInfo.Metadata = lastRecoveryPoint.GetInfo().VolumeImages.First().Header.Metadata;
                }
                catch
                {
                    Logger.Debug("Could not get agent metadata from recovery points for agent with id:{0}.", agent.Id);
                }
            }

            // Serialized and compressed the same way as the core snapshot, with leaveOpen for the
            // same reason.
            var bulkAgentDataSerializer = new DataContractSerializer(bulkAgentData.GetType());

            using (var originalStream = new MemoryStream())
            {
                bulkAgentDataSerializer.WriteObject(originalStream, bulkAgentData);
                originalStream.Position = 0;
                using (var compressedStream = new MemoryStream())
                {
                    using (var compressor = new DeflateStream(compressedStream, CompressionMode.Compress, true))
                    {
                        originalStream.CopyTo(compressor);
                    }
                    compressedStream.Position = 0;
                    _onPremiseCoreMetadataServiceServiceChannel.Value.SendAgentMetadata(compressedStream);
                }
            }

            Logger.Debug(string.Format(CultureInfo.InvariantCulture, "Finish sending Agent metadata to portal. Agent id: {0}.", agent.Id));
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity",
            Justification = "Will factor out it later.")]
        private IEnumerable<BulkRepositoryData> GetBulkRepositoriesData()
        {
            // The three repository collections are processed with the same steps, and each
            // repository adds one entry. The result is an empty list when there are no
            // repositories.
            var bulkRepositoriesData = new List<BulkRepositoryData>();

            foreach (var dvmRepository in _repositoriesProvider.DvmRepositories.Values)
            {
                // Collects the volume images from all recovery points of the repository.
                var volumeImages = _recoveryPointsProvider.QueryRecoveryPoints(dvmRepository, true)
                    .Values.SelectMany(rp => rp.VolumeImages).ToArray();

                // Each image's recovery point is looked up by id. Points that come back null are
                // dropped, and Distinct uses the recovery point type's equality. Example: three
                // images spread over two points give two points.
                var recoveryPoints = volumeImages
                    .Select(vi => _recoveryPointsProvider.SafeGetRecoveryPoint(vi.RecoveryPointId, fill: false))
                    .Where(x => x != null).Distinct().ToArray();

                // Hidden points are left out of the count. For example, two distinct points with
                // one hidden give a count of 1.
                var recoveryPointsCount = recoveryPoints.Count(x => !x.IsHidden);
                // Each size is cast to long so the total is summed as long. Images of hidden
                // recovery points are still included in the byte total.
                var protectedDataBytes = volumeImages.Sum(vi => (long)vi.Size);

                bulkRepositoriesData.Add(new BulkRepositoryData
                {
                    RepositoryInfo = dvmRepository.GetInfo(),
                    ProtectedDataBytes = protectedDataBytes,
                    RecoveryPointsCount = recoveryPointsCount
                });
            }
            // Same computation as the loop above, applied to the O3E repositories.
            foreach (var o3ERepository in _repositoriesProvider.O3ERepositories.Values)
            {
                var volumeImages = _recoveryPointsProvider.QueryRecoveryPoints(o3ERepository, true)
                    .Values.SelectMany(rp => rp.VolumeImages).ToArray();

                var recoveryPoints = volumeImages
                    .Select(vi => _recoveryPointsProvider.SafeGetRecoveryPoint(vi.RecoveryPointId, fill: false))
                    .Where(x => x != null).Distinct().ToArray();

                var recoveryPointsCount = recoveryPoints.Count(x => !x.IsHidden);
                var protectedDataBytes = volumeImages.Sum(vi => (long)vi.Size);

                bulkRepositoriesData.Add(new BulkRepositoryData
                {
                    RepositoryInfo = o3ERepository.GetInfo(),
                    ProtectedDataBytes = protectedDataBytes,
                    RecoveryPointsCount = recoveryPointsCount
                });
            }
            // Same computation again, for the O3E phantom repositories.
            foreach (var o3EPhantomRepository in _repositoriesProvider.O3EPhantomRepositories.Values)
            {
                var volumeImages = _recoveryPointsProvider.QueryRecoveryPoints(o3EPhantomRepository, true)
                    .Values.SelectMany(rp => rp.VolumeImages).ToArray();

                var recoveryPoints = volumeImages
                    .Select(vi => _recoveryPointsProvider.SafeGetRecoveryPoint(vi.RecoveryPointId, fill: false))
                    .Where(x => x != null).Distinct().ToArray();

                var recoveryPointsCount = recoveryPoints.Count(x => !x.IsHidden);
                var protectedDataBytes = volumeImages.Sum(vi => (long)vi.Size);

                bulkRepositoriesData.Add(new BulkRepositoryData
                {
                    RepositoryInfo = o3EPhantomRepository.GetInfo(),
                    ProtectedDataBytes = protectedDataBytes,
                    RecoveryPointsCount = recoveryPointsCount
                });
            }

            return bulkRepositoriesData;
        }
    }
}
