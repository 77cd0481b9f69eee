/*
 * Runs a SQL attachability check on the protected agent and lets the caller poll it until it
 * finishes. The constructor resolves the agent behind the recovery point, picking the active node
 * if it is a cluster, and builds a client for it. StartAttachabilityCheck first waits out any
 * check already running on the agent. It then creates an ephemeral replay engine account for the
 * agent to call back with, builds the request from the recovery point's SQL metadata and sends it.
 * GetAttachabilityCheckStatus is then polled and forwards cancellation, while Dispose closes
 * leftover connections made by that account and disposes it.
 */
namespace Replay.Core.Implementation.Sql
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text.RegularExpressions;
    using System.Threading;

    using Replay.Agent.Contracts.Sql;
    using Replay.Common.Contracts.CollectionAlgorithms;
    using Replay.Common.Contracts.Metadata.Sql;
    using Replay.Common.Contracts.Metadata.Sql.Base;
    using Replay.Common.Contracts.Metadata.Storage;
    using Replay.Common.Contracts.Sql;
    using Replay.Core.Contracts.Agents;
    using Replay.Core.Contracts.Clusters;
    using Replay.Core.Contracts.RecoveryPoints;
    using Replay.Core.Contracts.RecoveryPoints.Components.Sql;
    using Replay.Core.Contracts.ReplayEngine;
    using Replay.Core.Contracts.Sql;
    using Replay.Core.Implementation.Agents;
    using Replay.Core.Implementation.DatabaseChecks;
    using Replay.Logging;
    using Database = Replay.Core.Contracts.RecoveryPoints.Components.Sql.Database;
    using Instance = Replay.Core.Contracts.RecoveryPoints.Components.Sql.Instance;
    using System.IO;

    /// <summary>
    /// Executor of attachability check performed by agent
    /// </summary>
    public sealed class AgentAttachabilityExecutor : IAttachabilityExecutor
    {
        #region properties and fields

        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

        private readonly ICheckJobHelper _checkJobHelper;

        private readonly IRecoveryPoint _recoveryPoint;

        /// <summary>
        /// Taken from the recovery point, so for a cluster it stays the cluster's id even though
        /// the descriptor and client target a single node; it keys the ephemeral account.
        /// </summary>
        private readonly Guid _agentId;

        private readonly IAgentClient _agentClient;

        private readonly AgentProtectionSettings _protectionSettings;

        private readonly IReplayEngineService _replayEngineService;

        private readonly AttachabilitySettings _attachabilitySettings;

        /// <summary>
        /// Null until StartAttachabilityCheck runs and again after Dispose; Dispose uses it to find
        /// and close connections made by this account.
        /// </summary>
        private IReplayEngineEphemeralAccount _replayEngineAccount;

        /// <summary>
        /// Holds its default until StartAttachabilityCheck stores the caller's token; later status
        /// polls read it.
        /// </summary>
        private CancellationToken _cancellationToken;

        private AgentDescriptor _agentDescriptor;

        #endregion properties and fields

        #region constructors and destructors

        /// <summary>
        /// Initializes a new instance of the <see cref="AgentAttachabilityExecutor"/> class.
        /// </summary>
        /// <param name="checkJobHelper">The check job helper.</param>
        /// <param name="recoveryPoint">The recovery point.</param>
        /// <param name="agentsProvider">The agents provider.</param>
        /// <param name="agentClientFactory">The agent client factory.</param>
        /// <param name="replayEngineService">The replay engine service.</param>
        /// <param name="attachabilitySettings">The attachability settings.</param>
        public AgentAttachabilityExecutor(
            ICheckJobHelper checkJobHelper,
            IRecoveryPoint recoveryPoint,
            IAgentsProvider agentsProvider,
            IAgentClientFactory agentClientFactory,
            IReplayEngineService replayEngineService,
            AttachabilitySettings attachabilitySettings)
        {
            _checkJobHelper = checkJobHelper;
            _recoveryPoint = recoveryPoint;
            _replayEngineService = replayEngineService;
            _attachabilitySettings = attachabilitySettings;

            _agentId = _recoveryPoint.AgentId;
            var agent = agentsProvider.AllAgents[_agentId];
            if (agent is IClusterAgent clusterAgent)
            {
                // The check has to run on a real machine, so a cluster agent is replaced by its
                // active node; descriptor, settings and client below all come from that node.
                agent = AttachabilityHelper.FindActiveClusterNode(clusterAgent);
            }

            _agentDescriptor = agent.Descriptor;
            // Read once here; StartAttachabilityCheck takes per-instance credentials from it.
            _protectionSettings = agent.Configuration.ProtectionSettings.Get();

            _agentClient = agentClientFactory.Create(_agentDescriptor);
        }

        /// <summary>
        /// Finalizes an instance of the <see cref="AgentAttachabilityExecutor" /> class.
        /// </summary>
        ~AgentAttachabilityExecutor()
        {
            // Passing false makes Dispose(bool) do nothing, so the ephemeral account is only
            // released when Dispose() is called explicitly.
            Dispose(false);
        }

        #endregion constructors and destructors

        #region methods

        #region public methods

        /// <summary>
        /// Starts the attachability check.
        /// </summary>
        /// <param name="groupForAttachCheck">The group for attach check.</param>
        /// <param name="versionsMap">The versions map.</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        public void StartAttachabilityCheck(ICollection<VolumeImageAttachabilityInfo> groupForAttachCheck, IDictionary<SqlServerVersion, IEnumerable<SqlServerVersion>> versionsMap, CancellationToken cancellationToken)
        {
            _logger.Debug("Starting Attachability Check on the agent {0}", _agentDescriptor.DisplayName);

            // Must be stored before the next call, whose wait loop checks this field for
            // cancellation.
            _cancellationToken = cancellationToken;

            EnsureAttachabilityCheckNotAlreadyRunning();

            // Building the callback info generates a new ephemeral account and stores it in
            // _replayEngineAccount.
            var request = new AttachabilityCheckRequest()
            {
                CallbackInfo = CreateReplayEngineCallbackInfo(),
                ConnectionTimeout = _attachabilitySettings.ConnectionTimeout,
                ExecutionTimeout = _attachabilitySettings.ExecutionTimeout,
                SqlDatabaseLockTimeout = _attachabilitySettings.SqlDatabaseLockTimeout,
                MaxRetries = _attachabilitySettings.MaxRetries,
                MaxDetachRetries = _attachabilitySettings.MaxDetachRetries,
                SkipCheckWhenFileStreamPathTooLong = _attachabilitySettings.SkipCheckWhenFileStreamPathTooLong,
                NonPooledConnection = _attachabilitySettings.NonPooledConnection,
            };

            // File locations are gathered for every database of every instance, including system
            // databases, while the per-instance database lists below exclude system, report and
            // PolyBase databases.
            request.DatabaseFileLocations.AddRange(SelectDatabaseFileLocations(groupForAttachCheck, cancellationToken));

            // Instances from all volume image groups are flattened, and each occurrence becomes
            // its own InstanceInfo with its own credentials.
            foreach (var instance in groupForAttachCheck.SelectMany(g => g.SqlInstances))
            {
                var instanceInfo = AttachabilityHelper.GetInstanceCredentials(instance, _protectionSettings);
                var instanceInfoAttachability = new InstanceInfo()
                {
                    Name = instance.Name,
                    Version = instance.Version,
                    VersionNumber = instance.VersionNumber,
                    InstanceCredentials = instanceInfo
                };

                request.Instances.Add(instanceInfoAttachability);

                instanceInfoAttachability.Databases.AddRange(SelectDatabasesToCheck(instance));
            }

            // Only starts the check; results come from polling GetAttachabilityCheckStatus.
            _agentClient.StartAttachabilityCheck(request);
        }

        /// <summary>
        /// Lazy iterator that builds a fresh Database for each kept source database, copying the
        /// listed scalar fields and adding its file groups, log files, full-text catalogs and
        /// roles; other members keep their defaults.
        /// </summary>
        private static IEnumerable<Database> SelectDatabasesToCheck(Instance instance)
        {
            var databases = instance.NonSystemDatabases()
                // skip report databases
                .Where(d => !d.IsReportServiceDatabase())
                .Where(d => !d.IsPolyBaseDatabase(instance));

            foreach (var database in databases)
            {
                var databaseInfo = new Database()
                {
                    Name = database.Name,
                    Id = database.Id,
                    IsOnline = database.IsOnline,
                    IsDeleted = database.IsDeleted,
                    LastAttachabilityCheckTimestamp = database.LastAttachabilityCheckTimestamp,
                    IsAccessible = database.IsAccessible,
                    IsSystemDatabase = database.IsSystemDatabase,
                    AvailabilityGroupName = database.AvailabilityGroupName,
                    AvailabilityReplicaRole = database.AvailabilityReplicaRole,
                    IsAvailabilitySynchronizationError = database.IsAvailabilitySynchronizationError
                };

                databaseInfo.FileGroups.AddRange(database.FileGroups);
                databaseInfo.LogFiles.AddRange(database.LogFiles);
                databaseInfo.FullTextCatalogs.AddRange(database.FullTextCatalogs);
                databaseInfo.Roles.AddRange(database.Roles);

                yield return databaseInfo;
            }
        }

        /// <summary>
        /// Gets the attachability check status.
        /// </summary>
        /// <returns>Returns Status of Attachability Check</returns>
        public AttachabilityCheckStatus GetAttachabilityCheckStatus()
        {
            // Cancellation is forwarded only when the caller polls, not through a token callback.
            // Once the token is cancelled, every later poll sends another cancel request and still
            // returns the current status.
            if (_cancellationToken != CancellationToken.None && _cancellationToken.IsCancellationRequested)
            {
                _logger.Debug("Cancelling Attachability Check on the agent {0}", _agentDescriptor.DisplayName);

                _agentClient.CancelAttachabilityCheck();
            }

            _logger.Trace("Getting status of the Attachability Check on the agent {0}", _agentDescriptor.DisplayName);
            return _agentClient.GetAttachabilityCheckStatus();
        }

        /// <summary>
        /// Dispose Specific objects.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            // Cleanup has already run, so the finalizer, which would do nothing anyway, is
            // skipped.
            GC.SuppressFinalize(this);
        }

        #endregion public methods

        #region private methods

        /// <summary>
        /// A null status or any state other than Running lets the new check proceed immediately.
        /// </summary>
        private void EnsureAttachabilityCheckNotAlreadyRunning()
        {
            // GetAttachabilityCheckStatus may return null status
            var status = _agentClient.GetAttachabilityCheckStatus();
            if (status?.State == AttachabilityCheckState.Running)
            {
                _logger.Warn("Previous Attachability Check is running on {0} attempting to cancel it...", _agentDescriptor.DisplayName);
                _agentClient.CancelAttachabilityCheck();
                // Polls once a second with no upper bound. The loop exits when the agent reports a
                // state other than Running, or throws OperationCanceledException when the caller's
                // token is cancelled.
                do
                {
                    Thread.Sleep(1000);
                    _cancellationToken.ThrowIfCancellationRequested();
                    status = _agentClient.GetAttachabilityCheckStatus();
                }
                while (status?.State == AttachabilityCheckState.Running);
                _logger.Warn("Previous Attachability Check on {0} was cancelled, proceeding with current", _agentDescriptor.DisplayName);
            }
        }

        private ReplayEngineCallbackInfo CreateReplayEngineCallbackInfo()
        {
            // Each call creates a new account for this agent id and overwrites the field.
            _replayEngineAccount = _replayEngineService.GenerateEphemeralAccount(_agentId);

            // A wildcard or loopback address cannot be used from the agent to reach this machine.
            // In that case the address sent is 0 and the agent is told to work the address out
            // itself.
            var automaticallyDetermineReplayEngineAddress = _replayEngineService.CurrentConfigurationIpAddress.Equals("0.0.0.0")
                || _replayEngineService.CurrentConfigurationIpAddress.Equals("127.0.0.1");

            var callbackInfo = new ReplayEngineCallbackInfo()
            {
                Domain = _replayEngineAccount.Domain,
                UserName = _replayEngineAccount.UserName,
                Password = _replayEngineAccount.Password,
                ReplayEngineIpv4Address = automaticallyDetermineReplayEngineAddress ? 0u : _replayEngineService.IpAddress,
                ReplayEnginePort = _replayEngineService.PortNumber,
                SecurityProvider = "NEGOTIATE",
                AutomaticallyDetermineReplayEngineAddress = automaticallyDetermineReplayEngineAddress
            };
            return callbackInfo;
        }

        /// <summary>
        ///  Return NetBIOSDomain\Username for NetBIOS Domains and Username for GUID. If the current Core is not a domain-joined VM or is not in a domain , return Username.
        /// </summary>
        /// <param name="userName">User Name Can be of the form NetBIOSDomain\Username/Username/String Representation of GUID</param>
        /// <returns>Returns Username</returns>
        private static string GetUserNameWithoutDomainName(string userName)
        {
            var userNameSplit = userName.Split('\\');
            var user = userNameSplit[userNameSplit.Count() - 1];

            return user;
        }

        private void Dispose(bool disposing)
        {
            // Does work only on explicit disposal. The null check makes a second Dispose, or a
            // Dispose before any check started, a no-op.
            if (disposing)
            {
                if (_replayEngineAccount != null)
                {
                    // Connections are matched by the account's user name, so they must be closed
                    // before the account is disposed and the field cleared.
                    EnsureReplayEngineConnectionsClosed();

                    _replayEngineAccount.Dispose();
                    _replayEngineAccount = null;
                }
            }
        }

        /// <summary>
        /// Lazy iterator over every database of every instance. Each file location is yielded once,
        /// whether or not a volume image is found for it.
        /// </summary>
        private IEnumerable<DatabaseFileLocationInfo> SelectDatabaseFileLocations(IEnumerable<VolumeImageAttachabilityInfo> groupForAttachCheck, CancellationToken cancellationToken)
        {
            foreach (Instance instance in groupForAttachCheck.SelectMany(g => g.SqlInstances))
            {
                foreach (Database database in instance.Databases)
                {
                    var fileLocations = _checkJobHelper.GetDatabaseFileLocations(database);
                    foreach (var fileLocation in fileLocations)
                    {
                        // The regex collapses each run of backslashes to one, except a run that
                        // starts a "\\?\" prefix; then an NT "\??\" prefix becomes "\\?\". For
                        // example, "\??\C:\Data\\db.mdf" becomes "\??\C:\Data\db.mdf" and then
                        // "\\?\C:\Data\db.mdf".
                        var databaseFileLocation = new DatabaseFileLocationInfo()
                        {
                            InstanceName = instance.Name,
                            DatabaseName = database.Name,
                            PathOnVolumeImage = Regex.Replace(fileLocation.Path, @"(?!\\\\\?\\)\\+", @"\").Replace(@"\??\", @"\\?\"),
                        };

                        // The image is looked up by the normalized path or by the volume name SQL
                        // Server reported. When none is found, the location keeps the normalized
                        // full path and has no VolumeImageId or Epoch set.
                        IVolumeImage volumeImage = _checkJobHelper.GetVolumeImageFromPathOrVolumeName(_recoveryPoint, databaseFileLocation.PathOnVolumeImage, fileLocation.PathVolume);
                        if (volumeImage != null)
                        {
                            databaseFileLocation.VolumeImageId = volumeImage.Id;
                            databaseFileLocation.Epoch = volumeImage.EpochNumber;

                            // Rewrites the path relative to the volume image. The root prepended
                            // below turns it back into a full path as seen on the volume, for
                            // example "D:\" plus "Data\db.mdf".
                            databaseFileLocation.PathOnVolumeImage = _checkJobHelper.GetRelativePathFromPathVolumeImage(volumeImage, databaseFileLocation.PathOnVolumeImage);

                            // the IsNullOrEmpty check a few lines below is to handle the case where SqlServer says that the file is at \\?\Volume{GUID}:\test.mdf, and we could not find that volume
                            // in $AVOL$. In that case (with GUID enabled globally or locally), path volume is null and we will use the drive letter
                            string volumeImagePathRoot = fileLocation.PathVolume.IsNullOrEmpty() ? Path.GetPathRoot(fileLocation.Path) : Path.GetPathRoot(fileLocation.DisplayPath);
                            // A null or empty root, as Path.GetPathRoot gives for a relative path,
                            // leaves the relative path unchanged.
                            if (!string.IsNullOrEmpty(volumeImagePathRoot))
                            {
                                databaseFileLocation.PathOnVolumeImage = Path.Combine(volumeImagePathRoot, databaseFileLocation.PathOnVolumeImage);
                            }
                        }

                        yield return databaseFileLocation;
                    }
                }
            }
        }

        /// <summary>
        /// Ensure that the AttachabilityEphemeralAccount does not have RDP connection open anymore
        /// Serve the purpose of closing those connection, and preventing hanging mounts in SDC
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "This is code is calling during dispose. Output any errors to logs should be sufficient")]
        private void EnsureReplayEngineConnectionsClosed()
        {
            try
            {
                // Both sides are reduced to the bare user name, because connection identities may
                // carry a domain prefix the account name lacks.
                var tempAccountUserName = GetUserNameWithoutDomainName(_replayEngineAccount.UserName);
                foreach (var connection in _replayEngineService.GetCurrentConnections())
                {
                    var identityUserName = GetUserNameWithoutDomainName(connection.AuthenticatedUser.Identity.Name);
                    if (string.Equals(identityUserName, tempAccountUserName, StringComparison.OrdinalIgnoreCase))
                    {
                        _logger.Warn("Found leftover replay engine connection made by attachability ephemeral account '{0}'.", connection.AuthenticatedUser.Identity.Name);
                        // Every matching connection is closed, not just the first.
                        connection.Close();
                    }
                }
            }
            catch (Exception e)
            {
                // Any failure, including a connection without an identity name, is only logged.
                // The caller then still disposes the account, so Dispose does not throw from here.
                _logger.WarnException(e, "Error during closing leftover replay engine connection. This may lead to hanging mounts for recovery point '{0}'", _recoveryPoint.DisplayName);
            }
        }

        #endregion private methods

        #endregion methods
    }
}
