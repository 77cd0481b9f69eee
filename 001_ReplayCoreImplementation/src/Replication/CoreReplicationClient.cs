using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.Serialization;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Xml;
using Microsoft.Http;
using Replay.Common.Containers.Contracts.Collections;
using Replay.Common.Containers.Implementation.Collections;
using Replay.Common.Contracts.FileTransferring;
using Replay.Common.Contracts.Metadata;
using Replay.Common.Contracts.Metadata.Exchange;
using Replay.Core.Client;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.Cores;
using Replay.Core.Contracts.Exchange;
using Replay.Core.Contracts.O3E.Phantom;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Contracts.Replication;
using Replay.Core.Contracts.Replication.Jobs;
using Replay.Core.Contracts.Replication.Pairing;
using Replay.Core.Contracts.Replication.SeedDrive;
using Replay.Core.Contracts.Replication.VolumeImage;
using Replay.Core.Contracts.Repositories;
using Replay.Core.Contracts.Utilities;
using Replay.Core.Implementation.Cores;
using Replay.Core.Implementation.Replication.VolumeImage;
using Replay.Core.Implementation.Utilities;
using Replay.Logging;
using Replay.ServiceHost.Contracts.Certificates;
using WCFClientBase;

namespace Replay.Core.Implementation.Replication
{
    /// <summary>
    /// Client to exchange replication messages.
    /// </summary>
    [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling", Justification = "Yes it's coupled")]
    public class CoreReplicationClient : ICoreReplicationClient, IFileUploadTarget
    {
        /// <summary>
        /// The streaming operation timeout.
        /// </summary>
        public static readonly TimeSpan? StreamingOperationTimeout;

        private static readonly ILogger _logger;

        /// <summary>
        /// Client built from the URI alone, used when credentials are not asked for or none were
        /// given.
        /// </summary>
        private readonly Lazy<ICoreClient> _coreClientUri;
        /// <summary>
        /// Client built with the given credentials. It stays null when none were given.
        /// </summary>
        private readonly Lazy<ICoreClient> _coreClientCredentials;
        private readonly Lazy<X509Certificate> _clientCertificate;
        private readonly Lazy<ClientTimeoutSettings> _clientTimeoutSettings;

        /// <summary>
        /// Total time allowed for retrying a streaming request. It is zero until Initialize runs.
        /// </summary>
        private TimeSpan _configuredStreamingTimeout;

        /// <summary>
        /// Request of the session in progress, set at start and cleared at end. This instance
        /// tracks one session at a time.
        /// </summary>
        private StartVolumeImageReplicationSessionRequest _currentReplicationSessionRequest;

        /// <summary>
        /// Initializes static members of the <see cref="CoreReplicationClient" /> class.
        /// </summary>
        [SuppressMessage("Microsoft.Performance", "CA1810:InitializeReferenceTypeStaticFieldsInline", Justification = "We need the static constructor here.")]
        static CoreReplicationClient()
        {
            _logger = LoggerFactory.Instance.GetCurrentClassLogger();

            TimeSpan timeout;
            // A missing or unparsable setting leaves StreamingOperationTimeout null, and the
            // default timeouts apply. Parsing uses the invariant culture, so "00:30:00" means 30
            // minutes on every locale.
            if (TimeSpan.TryParse(System.Configuration.ConfigurationManager.AppSettings["ReplicationSpecificTimeout"], CultureInfo.InvariantCulture, out timeout))
            {
                StreamingOperationTimeout = timeout;
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="CoreReplicationClient"/> class.
        /// </summary>
        /// <param name="uri">
        /// The URI.
        /// </param>
        public CoreReplicationClient(Uri uri)
            : this(uri, null)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="CoreReplicationClient"/> class.
        /// </summary>
        /// <param name="uri">
        /// The URI.
        /// </param>
        /// <param name="coreCredentials">
        /// The core credentials.
        /// </param>
        public CoreReplicationClient(Uri uri, BaseCredentials coreCredentials)
        {
            Uri = uri;
            if (coreCredentials != null)
            {
                var coreClientCredentials = new CoreCredentials { PasswordDecrypted = coreCredentials.PasswordDecrypted, UserName = coreCredentials.UserName, UseCoreServiceCredentials = false };
                // The credentials are copied now, so later changes to coreCredentials do not reach
                // this client.
                _coreClientCredentials = new Lazy<ICoreClient>(() => CoreClientFactory.Create(uri, coreClientCredentials));
            }
            // CoreClientFactory and CertificateService are properties set after construction.
            // These lambdas read them only on first use, so both must be set before any call.
            _coreClientUri = new Lazy<ICoreClient>(() => CoreClientFactory.Create(uri));
            _clientCertificate = new Lazy<X509Certificate>(() => CertificateService.GetClientCertificate());
            _clientTimeoutSettings = new Lazy<ClientTimeoutSettings>(() => CoreClientFactory.GetDefaultTimeoutSettings());
        }

        /// <summary>
        /// Gets or sets the certificate service.
        /// </summary>
        /// <value>
        /// The certificate service.
        /// </value>
        [ExternalDependency]
        public ICertificateService CertificateService { get; set; }

        /// <summary>
        /// Gets or sets the core client creator.
        /// </summary>
        /// <value>
        /// The core client creator.
        /// </value>
        [ExternalDependency]
        public Replay.Core.Implementation.Cores.ICoreClientFactory CoreClientFactory { get; set; }

        /// <summary>
        /// Gets or sets the replication service.
        /// </summary>
        /// <value>
        /// The replication service.
        /// </value>
        [ExternalDependency]
        public IReplicationService ReplicationService { get; set; }

        /// <summary>
        /// Gets or sets the factory to create an instance of <see cref="SpeedLimitStream"/>.
        /// </summary>
        [ExternalDependency]
        public ISpeedLimitStreamFactory SpeedLimitStreamFactory { get; set; }

        /// <summary>
        /// Gets the URI.
        /// </summary>
        /// <value>
        /// The URI.
        /// </value>
        public Uri Uri { get; private set; }

        /// <summary>
        /// Initializes instance.
        /// </summary>
        [InitializationMethod]
        public void Initialize()
        {
            // Must run before any retried transfer. Until then the retry limit is zero and the
            // first failure is rethrown.
            _configuredStreamingTimeout = ReplicationService.ReadConfiguration().StreamingTimeout;
        }

        /// <summary>
        /// Requests pairing. Remote core returns information about it.
        /// </summary>
        /// <param name="pairingRequest">
        /// The pairing request.
        /// </param>
        /// <returns>
        /// Pairing result.
        /// </returns>
        public RemoteCoreSummaryInfo RequestPairing(ReplicationPairingRequest pairingRequest)
        {
            ICoreClient client = GetClient();
            RemoteCoreSummaryInfo result = client.ReplicationCommunication.RequestPairing(pairingRequest);
            client.ReplicationCommunication.ResetConnection();
            return result;
        }

        /// <summary>
        /// Adds agents to the pairing.
        /// </summary>
        /// <param name="addAgentsRequest">
        /// The add agents request.
        /// </param>
        public void AddAgentsByRequest(AddAgentsRequest addAgentsRequest)
        {
            ICoreClient client = GetClient();
            client.ReplicationCommunication.AddAgentsByRequest(addAgentsRequest);
        }

        /// <summary>
        /// Returns information about the agent.
        /// </summary>
        /// <param name="agentId">
        /// The agent id.
        /// </param>
        /// <returns>
        /// The information about the agent.
        /// </returns>
        public ReplicatedAgentInfo GetAgentInfo(Guid agentId)
        {
            ICoreClient client = GetClient();
            // Returns null when the partner has no replicated agent with this id.
            return client.ReplicationCommunication.GetReplicatedAgents().FirstOrDefault(x => x.Id == agentId);
        }

        /// <summary>
        /// Deletes pairing.
        /// </summary>
        /// <param name="deleteRecoveryPoints">
        /// The delete recovery points flag.
        /// </param>
        public void DeletePairing(bool deleteRecoveryPoints)
        {
            ICoreClient client = GetClient();
            // The flag is sent as the text "True" or "False".
            client.ReplicationCommunication.DeletePairing(deleteRecoveryPoints.ToString());
        }

        /// <summary>
        /// Starts volume images transfer.
        /// </summary>
        /// <param name="agentId">
        /// The agent id.
        /// </param>
        /// <param name="jobId">
        /// The job id.
        /// </param>
        public void StartVolumeImagesTransfer(Guid agentId, Guid jobId)
        {
            ICoreClient client = GetClient();
            client.ReplicationCommunication.StartTransferJob(agentId.ToString(), jobId.ToString());
        }

        /// <summary>
        /// Starts new volume images replication session.
        /// </summary>
        /// <param name="request">
        /// The session metadata.
        /// </param>
        /// <returns>
        /// The session id.
        /// </returns>
        public Guid StartNewVolumeImageReplicationSession(StartVolumeImageReplicationSessionRequest request)
        {
            return StartVolumeImageReplicationSessionInternal(request, false);
        }

        /// <summary>
        /// Starts new volume images replication session for O3E direct replication.
        /// </summary>
        /// <param name="request">
        /// The session metadata.
        /// </param>
        /// <returns>
        /// The session id.
        /// </returns>
        public Guid StartNewO3EDirectVolumeImageReplicationSession(StartO3EDirectVolumeImageReplicationSessionRequest request)
        {
            return StartVolumeImageReplicationSessionInternal(request, true);
        }

        /// <summary>
        /// Sends message to the client asking about missing blocks.
        /// </summary>
        /// <param name="agentId">The agent id.</param>
        /// <param name="jobId">The job id.</param>
        /// <param name="sessionId">The session id.</param>
        /// <param name="data">The data including metadata about this session.</param>
        /// <param name="speedLimiter">The speed limiter.</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        /// <returns>
        /// Response.
        /// </returns>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "This exception should not go outside")]
        public HttpResponseMessage NegotiateMissingRecords(Guid agentId, Guid jobId, Guid sessionId, Stream data, ISpeedLimiter speedLimiter, CancellationToken cancellationToken)
        {
            // The relative path is resolved against Uri, so Uri must end with a slash or its last
            // path segment is replaced.
            var uri = new Uri(Uri, new Uri(string.Format(CultureInfo.InvariantCulture, "replicationcomms/slave/{0}/{1}/{2}/records/keys", agentId, jobId, sessionId), UriKind.Relative));
            using (var client = SetupStreamingRequest())
            {
                return GetResponseWithRetry(client, uri, data, HttpMethod.POST, speedLimiter, cancellationToken);
            }
        }

        /// <summary>
        /// Performs O3E specific data negotiation.
        /// </summary>
        /// <param name="agentId">The agent id.</param>
        /// <param name="jobId">The job id.</param>
        /// <param name="sessionId">The session id.</param>
        /// <param name="requestFromMaster">O3E request from the master core.</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        /// <returns>
        /// No material result of this call exists. It serves only for O3E Phantom to O3E Repository communication negotiation purposes.
        /// </returns>
        public HttpResponseMessage O3EDirectNegotiateData(Guid agentId, Guid jobId, Guid sessionId, Stream requestFromMaster, CancellationToken cancellationToken)
        {
            var uri = new Uri(Uri, new Uri(string.Format(CultureInfo.InvariantCulture, "replicationcomms/directreplication/slave/{0}/{1}/{2}/o3edata", agentId, jobId, sessionId), UriKind.Relative));
            using (var client = SetupStreamingRequest())
            {
                // No speed limiter is passed, so this negotiation is never throttled.
                return GetResponseWithRetry(client, uri, requestFromMaster, HttpMethod.POST, null, cancellationToken);
            }
        }

        /// <summary>
        /// Asks the client for missing blocks.
        /// </summary>
        /// <param name="agentId">The agent id.</param>
        /// <param name="jobId">The job id.</param>
        /// <param name="sessionId">The session id.</param>
        /// <param name="data">The data including missing blocks.</param>
        /// <param name="speedLimiter">The speed limiter.</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        public void TransferMissingRecords(Guid agentId, Guid jobId, Guid sessionId, Stream data, ISpeedLimiter speedLimiter, CancellationToken cancellationToken)
        {
            var uri = new Uri(Uri, new Uri(string.Format(CultureInfo.InvariantCulture, "replicationcomms/slave/{0}/{1}/{2}/records/rawdata", agentId, jobId, sessionId), UriKind.Relative));
            using (var client = SetupStreamingRequest())
            {
                // The response is disposed at once; only the absence of an exception matters.
                using (GetResponseWithRetry(client, uri, data, HttpMethod.POST, speedLimiter, cancellationToken))
                {
                }
            }
        }

        /// <summary>
        /// Returns transferred blocks.
        /// </summary>
        /// <param name="sessionId">The session id.</param>
        /// <returns>
        /// Transferred blocks.
        /// </returns>
        public IBitmap GetVolumeImageTransferredBlocks(Guid sessionId)
        {
            var uri = new Uri(Uri, new Uri(string.Format(CultureInfo.InvariantCulture, "replicationcomms/slave/sessions/{0}/transferredblocks", sessionId), UriKind.Relative));
            using (var client = SetupStreamingRequest(false))
            {
                // A single attempt with no retry, so any failure reaches the caller.
                using (var response = ExecuteStreamingRequest(client, uri, null, HttpMethod.GET, null))
                {
                    using (var memoryStream = new MemoryStream(response.Content.ReadAsByteArray()))
                    {
                        // The bitmap starts empty and is filled from the whole response body,
                        // which is read into memory first.
                        var returnValue = new SparseBitmap(0);
                        returnValue.Load(memoryStream);
                        return returnValue;
                    }
                }
            }
        }

        /// <summary>
        /// Returns transferred blocks.
        /// </summary>
        /// <param name="agentId">The agent id.</param>
        /// <param name="volumeDriverId">The volume driver id.</param>
        /// <param name="epoch">The epoch.</param>
        /// <returns>
        /// Transferred blocks.
        /// </returns>
        public IBitmap GetTransferredBlocksForParticularVolumeImage(Guid agentId, Guid volumeDriverId, uint epoch)
        {
            var uri = new Uri(Uri, new Uri(string.Format(CultureInfo.InvariantCulture, "replicationcomms/slave/{0}/{1}/{2}/transferredblocks", agentId, volumeDriverId, epoch), UriKind.Relative));
            using (var client = SetupStreamingRequest(false))
            {
                using (var response = ExecuteStreamingRequest(client, uri, null, HttpMethod.GET, null))
                {
                    using (var memoryStream = new MemoryStream(response.Content.ReadAsByteArray()))
                    {
                        var returnValue = new SparseBitmap(0);
                        returnValue.Load(memoryStream);
                        return returnValue;
                    }
                }
            }
        }

        /// <summary>
        /// Ends volume images replication session.
        /// </summary>
        /// <param name="agentId">
        /// The agent id.
        /// </param>
        /// <param name="jobId">
        /// The job id.
        /// </param>
        /// <param name="sessionId">
        /// The session id.
        /// </param>
        /// <param name="commit">
        /// The commit indicator.
        /// </param>
        public void EndVolumeImageReplicationSession(Guid agentId, Guid jobId, Guid sessionId, bool commit)
        {
            // The timeouts are changed on the cached client shared by all calls of this instance
            // and are put back in finally. Calls made on that client meanwhile see the session
            // timeout too.
            ICoreClient client = GetClient();

            TimeSpan readWriteTimeout = client.TimeoutSettings.ReadWriteTimeout;
            TimeSpan connectionTimeout = client.TimeoutSettings.ConnectionTimeout;
            try
            {
                // A session timeout under one whole millisecond, 0.5 ms for instance, truncates to
                // 0 and becomes -1 ms, the value .NET uses to mean an infinite timeout. The same
                // value is used for connecting and for reading or writing. This relies on a
                // session start on this instance having stored the request. Without one the field
                // is null and this throws, though finally still restores the timeouts.
                client.TimeoutSettings.ReadWriteTimeout = (int)_currentReplicationSessionRequest.SessionTimeout.TotalMilliseconds == 0 ? TimeSpan.FromMilliseconds(-1f) : _currentReplicationSessionRequest.SessionTimeout;
                client.TimeoutSettings.ConnectionTimeout = (int)_currentReplicationSessionRequest.SessionTimeout.TotalMilliseconds == 0 ? TimeSpan.FromMilliseconds(-1f) : _currentReplicationSessionRequest.SessionTimeout;

                client.ReplicationCommunication.EndVolumeImageReplicationSession(agentId.ToString(), jobId.ToString(), sessionId.ToString(), commit.ToString(CultureInfo.InvariantCulture));
            }
            finally
            {
                client.TimeoutSettings.ReadWriteTimeout = readWriteTimeout;
                client.TimeoutSettings.ConnectionTimeout = connectionTimeout;
                // Clearing the stored request means each session start allows exactly one end. It
                // is cleared even when the call fails.
                _currentReplicationSessionRequest = null;
            }
        }

        /// <summary>
        /// Starts ending volume images replication session.
        /// </summary>
        /// <param name="agentId">The agent id.</param>
        /// <param name="jobId">The job id.</param>
        /// <param name="sessionId">The session id.</param>
        /// <param name="commit">The commit indicator.</param>
        public void StartEndingVolumeImageReplicationSession(Guid agentId, Guid jobId, Guid sessionId, bool commit)
        {
            // Ending in this way uses the credentials client when credentials were given, while
            // EndVolumeImageReplicationSession always uses the URI-only client.
            ICoreClient client = GetClient(true);
            client.ReplicationCommunication.StartEndingVolumeImageReplicationSession(
                agentId.ToString(), jobId.ToString(), sessionId.ToString(), commit.ToString());
        }

        /// <summary>
        /// Pokes already issued volume images committing process for a particular session to make sure it is still running or is successfully completed.
        /// </summary>
        /// <param name="agentId">The agent id.</param>
        /// <param name="jobId">The job id.</param>
        /// <param name="sessionId">The session id.</param>
        /// <returns>
        /// Status of the process.
        /// </returns>
        public bool PokeVolumeImageCommittingProcess(Guid agentId, Guid jobId, Guid sessionId)
        {
            ICoreClient client = GetClient(true);
            PokeVolumeImageCommittingProcessStatus status = client.ReplicationCommunication.PokeVolumeImageCommittingProcess(agentId.ToString(), jobId.ToString(), sessionId.ToString());
            return status.Status;
        }

        /// <summary>
        /// Demands remote core to pair with master core. Master core information is returned.
        /// </summary>
        /// <param name="pairingDemand">
        /// The replication pairing demand.
        /// </param>
        /// <returns>
        /// Information about the master core.
        /// </returns>
        public RemoteCoreSummaryInfo DemandPairing(ReplicationPairingDemand pairingDemand)
        {
            ICoreClient client = GetClient(true);
            RemoteCoreSummaryInfo result = client.ReplicationCommunication.DemandPairing(pairingDemand);
            client.ReplicationCommunication.ResetConnection();
            return result;
        }

        /// <summary>
        /// Adds agents to the pairing by demand.
        /// </summary>
        /// <param name="addAgentsDemand">
        /// The add agents demand.
        /// </param>
        public void AddAgentsByDemand(AddAgentsDemand addAgentsDemand)
        {
            ICoreClient client = GetClient(true);
            client.ReplicationCommunication.AddAgentsByDemand(addAgentsDemand);
        }

        /// <summary>
        /// Synchronizes core pairing status.
        /// </summary>
        /// <param name="info">
        /// The info.
        /// </param>
        /// <returns>
        /// Actual state of pairing.
        /// </returns>
        public ReplicationPairingStatus SyncPairingStatus(MasterCorePairingStatus info)
        {
            ICoreClient client = GetClient();
            return client.ReplicationCommunication.SyncPairingStatus(info);
        }

        /// <summary>
        /// Gets core identifier by descriptor.
        /// </summary>
        /// <returns>The core identifier.</returns>
        public Guid GetCoreIdByDescriptor()
        {
            ICoreClient client = GetClient(true);
            // bool.TrueString selects lookup by descriptor here, and bool.FalseString selects
            // lookup by URL in GetCoreIdByUrl.
            return client.ReplicationCommunication.GetCoreId(bool.TrueString);
        }

        /// <summary>
        /// Gets core identifier by url.
        /// </summary>
        /// <returns>The core identifier.</returns>
        public Guid GetCoreIdByUrl()
        {
            ICoreClient client = GetClient();
            return client.ReplicationCommunication.GetCoreId(bool.FalseString);
        }

        /// <summary>
        /// Gets available remote core information.
        /// </summary>
        /// <returns>Available remote core information.</returns>
        public RemoteCoreSummaryInfoCollection GetRemoteMasterCoresForDemand()
        {
            ICoreClient client = GetClient(true);
            return client.ReplicationCommunication.GetRemoteMasterCoresForDemand();
        }

        /// <summary>
        /// Gets remote core volume images repository free space.
        /// </summary>
        /// <param name="agentId">
        /// The agent id.
        /// </param>
        /// <returns>
        /// The repository free space.
        /// </returns>
        public ulong GetRepositoryFreeSpaceForAgent(Guid agentId)
        {
            ICoreClient client = GetClient();
            return client.ReplicationCommunication.GetRepositoryFreeSpaceForAgent(agentId.ToString());
        }

        /// <summary>
        /// Gets all available repositories on the remote core.
        /// </summary>
        /// <param name="coreInfo">
        /// The core info.
        /// </param>
        /// <returns>
        /// The available repositories.
        /// </returns>
        public RepositoryInfoCollection GetRemoteCoreRepositories(RemoteCoreSummaryInfo coreInfo)
        {
            ICoreClient client = GetClient(true);
            return client.ReplicationManagement.GetAvailableRepositoriesByCoreInfo(coreInfo);
        }

        /// <summary>
        /// Gets all available repositories on the remote master core.
        /// </summary>
        /// <returns>
        /// The available repositories.
        /// </returns>
        public RepositoryInfoCollection GetRemoteCoreRepositoriesForDemand()
        {
            ICoreClient client = GetClient(false);
            return client.ReplicationCommunication.GetRepositories();
        }

        /// <summary>
        /// Gets agent recovery points.
        /// </summary>
        /// <param name="agentId">
        /// The agent id.
        /// </param>
        /// <returns>
        /// The collection of recovery points.
        /// </returns>
        public RecoveryPointSummaryInfoCollection GetAgentRecoveryPoints(Guid agentId)
        {
            ICoreClient client = GetClient();
            return client.ReplicationCommunication.GetAgentRecoveryPoints(agentId.ToString());
        }

        /// <summary>
        /// Gets replicated volume images information from remote core on WDS 5.3.x .
        /// </summary>
        /// <param name="agentId">The agent id.</param>
        /// <returns>
        /// Volume images replication information.
        /// </returns>
        public IEnumerable<SummaryReplicatedVolumeImageInfo> GetBasicReplicatedVolumeImagesInfo53X(Guid agentId)
        {
            ICoreClient client = GetClient();
            return client.ReplicationCommunication.GetBasicReplicatedVolumeImagesInfo53X(agentId.ToString());
        }

        /// <summary>
        /// Gets replicated volume images information from remote core on WDS 5.4.x .
        /// </summary>
        /// <param name="agentId">The agent id.</param>
        /// <returns>
        /// Volume images replication information.
        /// </returns>
        public IEnumerable<SummaryReplicatedVolumeImageInfo> GetBasicReplicatedVolumeImagesInfo54X(Guid agentId)
        {
            ICoreClient client = GetClient();
            return client.ReplicationCommunication.GetBasicReplicatedVolumeImagesInfo54X(agentId.ToString());
        }

        /// <summary>
        /// Gets replicated orphaned volume images information from remote core on WDS 5.4.x .
        /// </summary>
        /// <param name="agentId">The agent id.</param>
        /// <returns>
        /// Volume images replication information.
        /// </returns>
        public IEnumerable<SummaryReplicatedVolumeImageInfo> GetOrphanedReplicatedVolumeImagesInfo54X(Guid agentId)
        {
            ICoreClient client = GetClient();
            return client.ReplicationCommunication.GetOrphanedReplicatedVolumeImagesInfo54X(agentId.ToString());
        }

        /// <summary>
        /// Deletes agent.
        /// </summary>
        /// <param name="agentId">The agent id.</param>
        public void DeleteAgent(Guid agentId)
        {
            ICoreClient client = GetClient();
            client.ReplicationCommunication.DeleteAgent(agentId.ToString());
        }

        /// <summary>
        /// Starts the rollup.
        /// </summary>
        /// <param name="agentId">The agent id.</param>
        /// <param name="request">The rollup request.</param>
        public void StartRollup(Guid agentId, StartRemoteRollupRequest request)
        {
            ICoreClient client = GetClient();
            client.ReplicationCommunication.StartRollupJob(agentId.ToString(), request);
        }

        /// <summary>
        /// Starts volume images deletion.
        /// </summary>
        /// <param name="agentId">The agent id.</param>
        /// <param name="request">The deletion request.</param>
        public void StartVolumeImagesDeletionOld(Guid agentId, StartRemoteVolumeImagesDeletionRequest request)
        {
            ICoreClient client = GetClient();
            client.ReplicationCommunication.StartVolumeImagesDeletionJobOld(agentId.ToString(), request);
        }

        /// <summary>
        /// Starts volume images deletion.
        /// </summary>
        /// <param name="agentId">The agent id.</param>
        /// <param name="request">The deletion request.</param>
        public void StartVolumeImagesDeletion(Guid agentId, StartRemoteVolumeImagesDeletionRequest request)
        {
            ICoreClient client = GetClient();
            client.ReplicationCommunication.StartVolumeImagesDeletionJob(agentId.ToString(), request);
        }

        /// <summary>
        /// Starts metadata update.
        /// </summary>
        /// <param name="agentId">The agent id.</param>
        /// <param name="request">The metadata update request.</param>
        public void StartMetadataUpdate(Guid agentId, StartMetadataUpdateRequest request)
        {
            ICoreClient client = GetClient();
            client.ReplicationCommunication.StartMetadataUpdateJob(agentId.ToString(), request);
        }

        /// <summary>
        /// Returns seed drives consumed by the replicated agent.
        /// </summary>
        /// <param name="agentId">The agent id.</param>
        /// <returns>
        /// Used seed drives.
        /// </returns>
        public ConsumedSeedDrivesCollection GetConsumedSeedDrives(Guid agentId)
        {
            ICoreClient client = GetClient();
            return client.ReplicationCommunication.GetConsumedSeedDrives(agentId.ToString());
        }

        /// <summary>
        /// Gets replicated agents recovery points info.
        /// </summary>
        /// <returns>
        /// The replicated agents recovery points info collection.
        /// </returns>
        public RemoteAgentRecoveryPointsInfoCollection GetReplicatedAgentsRecoveryPointsInfo()
        {
            ICoreClient client = GetClient();
            return client.ReplicationCommunication.GetReplicatedAgentsRecoveryPointsInfo();
        }

        /// <summary>
        /// Gets exchange versions available on the core.
        /// </summary>
        /// <returns>
        /// The exchange versions available on the core.
        /// </returns>
        public ExchangeServerVersions GetExchangeVersions()
        {
            ICoreClient client = GetClient();
            return client.ReplicationCommunication.GetExchangeVersions();
        }

        /// <summary>
        /// Gets exchange dll file information.
        /// </summary>
        /// <param name="fileName">Name of the exchange dll.</param>
        /// <param name="exchangeServerVersion">The exchange server version.</param>
        /// <returns>
        /// The file information.
        /// </returns>
        public FileInformation GetFileInfoForExchangeDll(string fileName, ExchangeServerVersion exchangeServerVersion)
        {
            ICoreClient client = GetClient();
            return client.ReplicationCommunication.GetFileInfoForExchangeDll(fileName, exchangeServerVersion);
        }

        /// <summary>
        /// Returns a number of recovery points for a provided agent id.
        /// </summary>
        /// <param name="agentId">
        /// The agent id.
        /// </param>
        /// <returns>
        /// The max count of recovery points.
        /// </returns>
        public int GetAgentRecoveryPointsCount(Guid agentId)
        {
            ICoreClient client = GetClient();
            return client.ReplicationCommunication.GetAgentRecoveryPointsCount(agentId.ToString());
        }

        /// <summary>
        /// Gets part of recovery points.
        /// </summary>
        /// <param name="agentId">
        /// The agent id.
        /// </param>
        /// <param name="skipCount">
        /// Number of recovery points to skip.
        /// </param>
        /// <param name="maxCount">
        /// The max number of recovery points that will be returned.
        /// </param>
        /// <returns>
        /// The part of recovery points.
        /// </returns>
        public RecoveryPointSummaryInfoCollection SelectRangeAgentRecoveryPoints(Guid agentId, int skipCount, int maxCount)
        {
            ICoreClient client = GetClient();
            // The counts are formatted with the invariant culture so the text is the same on every
            // locale.
            return client.ReplicationCommunication.SelectRangeAgentRecoveryPoints(agentId.ToString(), skipCount.ToString(CultureInfo.InvariantCulture), maxCount.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Starts new uploading session.
        /// </summary>
        /// <param name="fileUploadRequest"> The file upload request.</param>
        /// <returns> The result of upload request.</returns>
        public FileReceiveResponse StartNewUploadSession(FileReceiveRequest fileUploadRequest)
        {
            ICoreClient client = GetClient();
            return client.ReplicationCommunication.StartNewUploadSession(fileUploadRequest);
        }

        /// <summary>
        /// Sends data during file upload.
        /// </summary>
        /// <param name="uploadSessionId">The session id.</param>
        /// <param name="dataSize">Size of the data.</param>
        /// <param name="dataStream">The data.</param>
        public void ContinueUploadFile(Guid uploadSessionId, ulong dataSize, Stream dataStream)
        {
            // The data size travels in the path. Unlike the block transfers, this upload is a
            // single attempt, so any failure reaches the caller.
            var uri = new Uri(Uri, new Uri(string.Format(CultureInfo.InvariantCulture, "replicationcomms/slave/sessions/{0}/data/{1}", uploadSessionId, dataSize), UriKind.Relative));
            using (var client = SetupStreamingRequest())
            {
                using (ExecuteStreamingRequest(client, uri, dataStream, HttpMethod.POST, null))
                {
                }
            }
        }

        /// <summary>
        /// Ends the file upload session. Used when file is uploaded completely.
        /// </summary>
        /// <param name="uploadSessionId">The session id.</param>
        public void EndUploadFile(Guid uploadSessionId)
        {
            ICoreClient client = GetClient();
            client.ReplicationCommunication.EndUploadFile(uploadSessionId.ToString());
        }

        /// <summary>
        /// Cancels the file uploading.
        /// </summary>
        /// <param name="uploadSessionId">The session id.</param>
        public void CancelUploadFile(Guid uploadSessionId)
        {
            ICoreClient client = GetClient();
            client.ReplicationCommunication.CancelUploadFile(uploadSessionId.ToString());
        }

        /// <summary>
        /// Verifies core replication pairing ability.
        /// </summary>
        /// <param name="coreInfo">
        /// The core info.
        /// </param>
        /// <returns>
        /// The remote core summary info.
        /// </returns>
        public RemoteCoreSummaryInfo VerifyCorePairingAbilityByRequest(RemoteCoreSummaryInfo coreInfo)
        {
            var client = GetClient();
            return client.ReplicationCommunication.VerifyReplicationCorePairingAbility(bool.FalseString, coreInfo);
        }

        /// <summary>
        /// Verifies core replication pairing ability.
        /// </summary>
        /// <param name="coreInfo">
        /// The core info.
        /// </param>
        /// <returns>
        /// The remote core summary info.
        /// </returns>
        public RemoteCoreSummaryInfo VerifyCorePairingAbilityByDemand(RemoteCoreSummaryInfo coreInfo)
        {
            var client = GetClient(true);
            return client.ReplicationCommunication.VerifyReplicationCorePairingAbility(bool.TrueString, coreInfo);
        }

        /// <summary>
        /// Starts the remote replication job.
        /// </summary>
        /// <param name="remoteReplicationJobRequest">Remote replication job request.</param>
        /// <returns>Job id of remote job.</returns>
        public Guid StartRemoteReplicationJob(RemoteReplicationJobRequest remoteReplicationJobRequest)
        {
            var client = GetClient();
            return client.ReplicationCommunication.StartRemoteReplicationJob(remoteReplicationJobRequest);
        }

        /// <summary>
        /// Syncs the remote replication job.
        /// </summary>
        /// <param name="requestSync">Remote sync replication job request.</param>
        /// <returns>Id of synced job.</returns>
        public BackgroundJobInfo SyncRemoteReplicationJob(RemoteSyncReplicationJobRequest requestSync)
        {
            ICoreClient client = GetClient();

            // Only when the ReplicationSpecificTimeout setting is present are both timeouts
            // replaced for this call. They are changed on the shared client and restored in
            // finally.
            if (StreamingOperationTimeout.HasValue)
            {
                TimeSpan readWriteTimeout = client.TimeoutSettings.ReadWriteTimeout;
                TimeSpan connectionTimeout = client.TimeoutSettings.ConnectionTimeout;
                try
                {
                    client.TimeoutSettings.ReadWriteTimeout = StreamingOperationTimeout.Value;
                    client.TimeoutSettings.ConnectionTimeout = StreamingOperationTimeout.Value;

                    return client.ReplicationCommunication.SyncRemoteReplicationJob(requestSync);
                }
                finally
                {
                    client.TimeoutSettings.ReadWriteTimeout = readWriteTimeout;
                    client.TimeoutSettings.ConnectionTimeout = connectionTimeout;
                }
            }
            return client.ReplicationCommunication.SyncRemoteReplicationJob(requestSync);
        }

        /// <summary>
        /// Verifies replication ability.
        /// </summary>
        /// <param name="agentId">The agent id.</param>
        public void VerifyReplicationAbility(Guid agentId)
        {
            var client = GetClient();
            client.ReplicationCommunication.VerifyReplicationAbility(agentId.ToString());
        }

        /// <summary>
        /// Verifies additions of multiple agents by demand.
        /// </summary>
        /// <param name="addAgentsDemand">The add agents request.</param>
        public void VerifyAddAgentsByDemand(AddAgentsDemand addAgentsDemand)
        {
            var client = GetClient(true);
            client.ReplicationCommunication.VerifyAddAgentsByDemand(addAgentsDemand);
        }

        /// <summary>
        /// Verifies additions of multiple agents by request.
        /// </summary>
        /// <param name="addAgentsRequest">The add agents request.</param>
        public void VerifyAddAgentsByRequest(AddAgentsRequest addAgentsRequest)
        {
            var client = GetClient();
            client.ReplicationCommunication.VerifyAddAgentsByRequest(addAgentsRequest);
        }

        /// <summary>
        /// Gets agent repository relationships relative to the remote core info.
        /// </summary>
        /// <param name="coreInfo">The core info.</param>
        /// <returns>
        /// Agent repository relationship information.
        /// </returns>
        public AgentRepositoryRelationshipCollection GetAgentRepositoryRelationships(RemoteCoreSummaryInfo coreInfo)
        {
            var client = GetClient();
            return client.ReplicationCommunication.GetAgentRepositoryRelationshipsByCoreInfo(coreInfo);
        }

        /// <summary>
        /// Gets agent repository relationships relative to the remote core info.
        /// </summary>
        /// <param name="coreInfo">The core info.</param>
        /// <returns>
        /// Agent repository relationship information.
        /// </returns>
        public AgentRepositoryRelationshipCollection GetAgentRepositoryRelationshipsByDemand(RemoteCoreSummaryInfo coreInfo)
        {
            var client = GetClient(true);
            return client.ReplicationCommunication.GetAgentRepositoryRelationshipsByDemandByCoreInfo(coreInfo);
        }

        /// <summary>
        /// Gets remote connection properties to the remote agent repository.
        /// </summary>
        /// <param name="agentId">The agent id.</param>
        /// <param name="jobId">The job id.</param>
        /// <param name="sessionId">The session id.</param>
        /// <returns>
        /// The connection description.
        /// </returns>
        public O3ERemoteConnectionDescription GetRemoteAgentRepositoryConnectionDescription(Guid agentId, Guid jobId, Guid sessionId)
        {
            var client = GetClient(true);
            return client.ReplicationCommunication.GetRemoteAgentRepositoryConnectionDescription(agentId.ToString(), jobId.ToString(), sessionId.ToString());
        }

        /// <summary>
        /// Sends the remote core individual snapshot bitmap.
        /// </summary>
        /// <param name="agentId">The agent id.</param>
        /// <param name="jobId">The job id.</param>
        /// <param name="sessionId">The session id.</param>
        /// <param name="individualBitmap">The individual bitmap.</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        public void SendSnapshotIndividualBitmap(Guid agentId, Guid jobId, Guid sessionId, IBitmap individualBitmap, CancellationToken cancellationToken)
        {
            using (var stream = new MemoryStream())
            {
                stream.ExecuteWithCancelling(() =>
                {
                    individualBitmap.Save(stream);
                    // Save leaves the position at the end, so rewinding makes the upload start at
                    // the first byte.
                    stream.Seek(0, SeekOrigin.Begin);

                    var uri = new Uri(Uri, new Uri(string.Format(CultureInfo.InvariantCulture, "replicationcomms/directreplication/slave/{0}/{1}/{2}/bitmap", agentId, jobId, sessionId), UriKind.Relative));
                    using (var client = SetupStreamingRequest())
                    {
                        using (GetResponseWithRetry(client, uri, stream, HttpMethod.POST, null, cancellationToken))
                        {
                        }
                    }
                }, cancellationToken);
            }
        }

        /// <summary>
        /// Sends the remote snapshot file SCID.
        /// </summary>
        /// <param name="agentId">The agent id.</param>
        /// <param name="jobId">The job id.</param>
        /// <param name="sessionId">The session id.</param>
        /// <param name="scid">The scid.</param>
        public void SendRemoteSnapshotFileScid(Guid agentId, Guid jobId, Guid sessionId, ulong scid)
        {
            var client = GetClient(true);
            var scidInfo = new RemoteSnapshotFileScidInfo { ScidItself = scid };
            client.ReplicationCommunication.SendSnapshotFileScid(agentId.ToString(), jobId.ToString(), sessionId.ToString(), scidInfo);
        }

        /// <summary>
        /// Gets the remote snapshot file information.
        /// </summary>
        /// <param name="agentId">The agent id.</param>
        /// <param name="jobId">The job id.</param>
        /// <param name="sessionId">The session id.</param>
        /// <returns>Remote snapshotfile info.</returns>
        public O3ERemoteSnapshotFileInfo GetRemoteSnapshotFileInfo(Guid agentId, Guid jobId, Guid sessionId)
        {
            var client = GetClient(true);
            return client.ReplicationCommunication.GetRemoteSnapshotFileInfo(agentId.ToString(), jobId.ToString(), sessionId.ToString());
        }

        /// <summary>
        /// Gets the summary information about the core.
        /// </summary>
        /// <returns>Summary infomration about the core. </returns>
        public RemoteCoreSummaryInfo GetCoreSummaryInfo()
        {
            var client = GetClient(true);
            return client.ReplicationCommunication.GetCoreSummaryInfo();
        }

        /// <summary>
        /// The caller owns the returned client and must dispose it.
        /// </summary>
        [SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope", Justification = "It is disposed by client code")]
        private HttpClient SetupStreamingRequest(bool sendContent = true)
        {
            var returnValue = new HttpClient();
            returnValue.TransportSettings.PreAuthenticate = true;
            // With write buffering off, the body goes straight to the connection instead of being
            // held in memory, which matters for large block streams. An unbuffered body cannot be
            // sent a second time, so PreAuthenticate sends the credentials with the first request
            // rather than after a challenge.
            returnValue.TransportSettings.AllowWriteStreamBuffering = false;
            // The certificate is fetched once, on first use, and attached to every streaming
            // client.
            returnValue.TransportSettings.ClientCertificates.Add(_clientCertificate.Value);
            // Chunked sending is needed because the body length is not known ahead of time. GET
            // requests carry no body, so they leave it off.
            if (sendContent)
            {
                returnValue.TransportSettings.SendChunked = true;
            }
            // The ReplicationSpecificTimeout app setting, when present, replaces the default
            // timeouts for both connecting and reading or writing.
            if (StreamingOperationTimeout != null)
            {
                returnValue.TransportSettings.ConnectionTimeout = StreamingOperationTimeout;
                returnValue.TransportSettings.ReadWriteTimeout = StreamingOperationTimeout;
            }
            else
            {
                var timeoutSettings = _clientTimeoutSettings.Value;
                returnValue.TransportSettings.ConnectionTimeout = timeoutSettings.ConnectionTimeout;
                returnValue.TransportSettings.ReadWriteTimeout = timeoutSettings.ReadWriteTimeout;
            }
            return returnValue;
        }

        private HttpResponseMessage SendWithClient(HttpClient client, Uri uri, Stream data, HttpMethod method, ISpeedLimiter speedLimiter)
        {
            HttpResponseMessage returnValue;
            // Without data, the request is sent with no body.
            if (data != null)
            {
                // Rewinding here is what lets a retry resend the whole body. The content writer
                // copies from the current position, so without it a second attempt would send
                // nothing, or only what was left.
                data.Position = 0;
                using (var content = HttpContent.Create(
                    stream =>
                    {
                        if (speedLimiter != null)
                        {
                            // Wrapping the request stream throttles the copy to the limiter's
                            // rate.
                            var limitedStream = SpeedLimitStreamFactory.Create(stream, speedLimiter);
                            data.CopyTo(limitedStream);
                        }
                        else
                        {
                            data.CopyTo(stream);
                        }
                    },
                    "application/x-octet-stream"))
                {
                    returnValue = client.Send(method, uri, content);
                }
            }
            else
            {
                returnValue = client.Send(method, uri);
            }
            return returnValue;
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "I need to catch any exceptions, i will rethrow them")]
        private HttpResponseMessage ExecuteStreamingRequest(HttpClient client, Uri uri, Stream data, HttpMethod method, ISpeedLimiter speedLimiter)
        {
            HttpResponseMessage responseMessage = null;
            try
            {
                // Make the call
                responseMessage = SendWithClient(client, uri, data, method, speedLimiter);

                // Make sure we got a good return value
                responseMessage.Check(uri, method.ToString(), _logger);

                return responseMessage;
            }
            catch (Exception exception)
            {
                var webException = GuessWebExceptionFromGeneralException(exception);
                if (webException != null)
                {
                    // A protocol error means the partner answered with an error status. Its body
                    // is read as a serialized ServerError and rethrown as
                    // ClientServerErrorException. If that body cannot be read,
                    // ServiceMethodCallFailedException wraps the read failure instead. Both report
                    // the method as "POST", whatever method was sent.
                    if (webException.Status == WebExceptionStatus.ProtocolError)
                    {
                        using (var exceptionResponseMessage = webException.Response as HttpWebResponse)
                        {
                            if (exceptionResponseMessage != null)
                            {
                                _logger.Debug("Preparing slave exception for throw on master, based on a Protocol Error.  The protocol error had an http response of {0} with {1}.", exceptionResponseMessage.StatusCode, exceptionResponseMessage.StatusDescription);
                            }

                            ServerError serverError;
                            try
                            {
                                using (Stream exceptionStream = webException.Response.GetResponseStream())
                                {
                                    serverError = DeserializeServerError(exceptionStream);
                                }
                            }
                            catch (Exception ex)
                            {
                                throw new ServiceMethodCallFailedException(Uri, "POST", ex);
                            }
                            throw new ClientServerErrorException(Uri, "POST", serverError);
                        }
                    }
                }
                // Any other failure disposes a response already received and rethrows the original
                // exception with its stack trace.
                if (responseMessage != null)
                {
                    responseMessage.Dispose();
                }
                throw;
            }
        }

        /// <summary>
        /// Sends the request until one of four things happens: it succeeds, cancellation is
        /// requested, a non-retried exception occurs, or the total time limit passes. Attempts
        /// follow each other with no delay between them. The data stream is rewound before each
        /// attempt, so it must be seekable and must stay open until this returns.
        /// </summary>
        private HttpResponseMessage GetResponseWithRetry(HttpClient client, Uri uri, Stream data, HttpMethod method, ISpeedLimiter speedLimiter, CancellationToken cancellationToken)
        {
            var attemptCount = 0;
            HttpResponseMessage response = null;
            var currentClient = client;
            var stopWatcher = new Stopwatch();
            stopWatcher.Start();
            while (response == null)
            {
                try
                {
                    attemptCount++;
                    cancellationToken.ThrowIfCancellationRequested();

                    response = ExecuteStreamingRequest(currentClient, uri, data, method, speedLimiter);
                    // Stopping on success leaves the elapsed time as the full duration across all
                    // attempts.
                    stopWatcher.Stop();
                }
                catch (OperationCanceledException)
                {
                    // Cancellation is rethrown at once and never counted as a failed attempt. The
                    // token is only checked before each attempt, so a request already in flight
                    // runs until it ends or times out.
                    throw;
                }
                catch (Exception exception)
                {
                    // Each failure is logged with its attempt number and the time spent since the
                    // first attempt.
                    _logger.LogException(LogLevel.Error, exception, "Failed to get response. Current try is {0}. Elapsed request time is {1}", attemptCount, stopWatcher.Elapsed);
                    var webException = GuessWebExceptionFromGeneralException(exception);
                    if (webException != null)
                    {
                        if (webException.Status == WebExceptionStatus.ProtocolError)
                        {
                            using (var exceptionResponseMessage = webException.Response as HttpWebResponse)
                            {
                                if (exceptionResponseMessage != null)
                                {
                                    _logger.Debug("Got a web exception with a Status of Protocol Error.  The protocol error had an http response of {0} with {1}.", exceptionResponseMessage.StatusCode, exceptionResponseMessage.StatusDescription);
                                }
                            }
                        }
                    }

                    // The failed client is disposed here, including the one the caller passed in,
                    // which the caller's using block disposes again. The next attempt gets a new
                    // client.
                    if (currentClient != null)
                    {
                        currentClient.Dispose();
                    }

                    if (response != null)
                    {
                        response.Dispose();
                        response = null;
                    }

                    // The stopwatch runs across all attempts, so the limit is on total time, not
                    // per attempt. With a configured timeout of 10 minutes and attempts that each
                    // fail after 4 minutes, the failures at 4 and 8 minutes are retried and the
                    // one at 12 minutes is rethrown, three attempts in all. If Initialize has not
                    // run, the limit is zero and the first failure is rethrown.
                    // ExpiredReplicationException and InvalidOperationException, judged by the
                    // innermost exception, are never retried.
                    if (stopWatcher.Elapsed >= _configuredStreamingTimeout || (exception.GetBaseException() is ExpiredReplicationException || exception.GetBaseException() is InvalidOperationException))
                    {
                        stopWatcher.Stop();
                        throw;
                    }
                    // A new client sends chunked for every method except GET, the same choice the
                    // callers make for their first client.
                    currentClient = SetupStreamingRequest(method != HttpMethod.GET);
                }
            }
            return response;
        }

        /// <summary>
        /// Both clients are created on first use and then reused for the life of this instance.
        /// Asking for credentials when none were given returns the URI-only client.
        /// </summary>
        private ICoreClient GetClient(bool useCredentials = false)
        {
            if (useCredentials && _coreClientCredentials != null)
            {
                return _coreClientCredentials.Value;
            }
            return _coreClientUri.Value;
        }

        private Guid StartVolumeImageReplicationSessionInternal(StartVolumeImageReplicationSessionRequest request, bool directO3E)
        {
            ICoreClient client = GetClient();

            // Stored before the call and kept even if the start fails, so
            // EndVolumeImageReplicationSession can apply the same timeout. A second start before
            // the end replaces it.
            _currentReplicationSessionRequest = request;

            TimeSpan readWriteTimeout = client.TimeoutSettings.ReadWriteTimeout;
            TimeSpan connectionTimeout = client.TimeoutSettings.ConnectionTimeout;
            try
            {
                // Same rule as when ending: a timeout under one whole millisecond becomes -1 ms,
                // the infinite timeout. The shared client's timeouts are restored in finally.
                client.TimeoutSettings.ReadWriteTimeout = (int)_currentReplicationSessionRequest.SessionTimeout.TotalMilliseconds == 0 ? TimeSpan.FromMilliseconds(-1f) : _currentReplicationSessionRequest.SessionTimeout;
                client.TimeoutSettings.ConnectionTimeout = (int)_currentReplicationSessionRequest.SessionTimeout.TotalMilliseconds == 0 ? TimeSpan.FromMilliseconds(-1f) : _currentReplicationSessionRequest.SessionTimeout;

                if (directO3E)
                {
                    // directO3E is true only when called from the O3E entry point, whose parameter
                    // type makes this cast succeed.
                    return client.ReplicationCommunication.StartNewO3EDirectVolumeImageReplicationSession(request as StartO3EDirectVolumeImageReplicationSessionRequest);
                }
                return client.ReplicationCommunication.StartNewVolumeImageReplicationSession(request);
            }
            finally
            {
                client.TimeoutSettings.ReadWriteTimeout = readWriteTimeout;
                client.TimeoutSettings.ConnectionTimeout = connectionTimeout;
            }
        }

        /// <summary>
        /// Searches an exception and what it wraps for a WebException, and returns null if none is
        /// found. A HttpStageProcessingException yields only its direct inner WebException. An
        /// AggregateException is searched one level deep: first for a WebException among its inner
        /// exceptions, then for the inner WebException of its first HttpStageProcessingException.
        /// Any other exception is followed down its InnerException chain. The walk stops after 50
        /// levels, so a deeper chain returns null.
        /// </summary>
        private static WebException GuessWebExceptionFromGeneralException(Exception generalException)
        {
            int attempts = 0;
            while (attempts++ < 50)
            {
                var returnValue = generalException as WebException;
                if (returnValue != null)
                    return returnValue;

                var imaginaryException = generalException as HttpStageProcessingException;

                if (imaginaryException == null)
                {
                    var returnValues = generalException as AggregateException;
                    if (returnValues != null)
                    {
                        returnValue = returnValues.InnerExceptions.OfType<WebException>().FirstOrDefault();
                        if (returnValue == null)
                            imaginaryException = returnValues.InnerExceptions.OfType<HttpStageProcessingException>().FirstOrDefault();
                    }
                    else
                    {
                        returnValue = generalException.InnerException as WebException;
                        if (returnValue == null && generalException.InnerException != null)
                        {
                            generalException = generalException.InnerException;
                            continue;
                        }
                    }
                }

                if (imaginaryException != null)
                {
                    returnValue = imaginaryException.InnerException as WebException;
                }

                return returnValue;
            }

            return null;
        }

        private static ServerError DeserializeServerError(Stream stream)
        {
            // Quotas are set to the maximum so that reader limits do not reject a large error
            // body. The body is read as UTF-8 XML into ServerError by DataContractSerializer.
            XmlDictionaryReader xmlDictionaryReader = XmlDictionaryReader.CreateTextReader(stream, Encoding.UTF8, XmlDictionaryReaderQuotas.Max, null);
            var dataContractJsonSerializer = new DataContractSerializer(typeof(ServerError));
            var returnValue = (ServerError)dataContractJsonSerializer.ReadObject(xmlDictionaryReader);
            return returnValue;
        }
    }
}
