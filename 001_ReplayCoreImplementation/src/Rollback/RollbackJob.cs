/*
 * Runs one rollback of a recovery point onto a single target through an agent client, and splits
 * the transfer into per-disk and per-volume child jobs. Initialization loads the recovery point
 * from the cloud or the local provider, builds the list of databases that may need dismounting and
 * composes the summary. The job action then creates a short-lived engine account, dismounts
 * databases, optionally stops the Exchange server, starts the rollback on the agent and waits for
 * the child jobs. The child jobs poll status through callbacks that share a lock, and for instant
 * rollback these callbacks may start remounting early on a background task. Finally blocks wait
 * for that task, remount databases only if the agent reports no dismount-related action, restart
 * the Exchange server, finalize, and then fetch the agent log and destroy the account.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.ServiceModel;
using System.Threading;
using System.Threading.Tasks;
using Cloud.Common.Communication.Wcf;
using Cloud.Common.Contracts.Commands;
using Replay.Agent.Contracts.CoreCallback;
using Replay.Agent.Contracts.Rollback;
using Replay.Common.Contracts.Metadata;
using Replay.Common.Contracts.Metadata.Storage;
using Replay.Common.Contracts.Oracle;
using Replay.Common.Contracts.Repositories;
using Replay.Common.Contracts.Rollback;
using Replay.Common.WhiteLabeling.Contracts;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.CloudCommunication;
using Replay.Core.Contracts.CoreCallback;
using Replay.Core.Contracts.EphemeralAccounts;
using Replay.Core.Contracts.HyperV.Agents;
using Replay.Core.Contracts.Metadata;
using Replay.Core.Contracts.Metadata.Cache;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Contracts.ReplayEngine;
using Replay.Core.Contracts.Rollback;
using Replay.Core.Contracts.Utilities;
using Replay.Core.Implementation.BackgroundJobs;
using Replay.Core.Implementation.Exchange;
using Replay.Core.Implementation.RecoveryPoints;
using Replay.Localization.Base.Contracts;

namespace Replay.Core.Implementation.Rollback
{
    /// <summary>
    /// Wraps actual one-time rollback operation for 1 machine.
    /// </summary>
    [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling", Justification = "Seems to be caused by Auto-BMR feature. If somebody from this feature team guys see this message then please refactor your methods and remove it.")]
    [BackgroundJobStaticInfo(BackgroundJobType.Rollback, IsCancelable = false, JobProgressUnitName = "bytes")]
    public class RollbackJob : ParentBackgroundJob, IRollbackJob, IVolumeImagesUser
    {
        /// <summary>
        /// Security provider name written into every StartRollbackRequest built by
        /// CreateRollbackRequest.
        /// </summary>
        private const string ReplayEngineSecurityProvider = "NEGOTIATE";
        /// <summary>
        /// Separator for joining source and target device names in summary and reporting strings.
        /// </summary>
        private const string CommaAndSpace = ", ";
        /// <summary>
        /// Serializes the child jobs' status callbacks, so only one agent status query and
        /// early-remount check runs at a time.
        /// </summary>
        private readonly object _lockObj;
        /// <summary>
        /// Guards the creation of _remountTask. It is checked again inside this lock, so at most
        /// one remount task is started.
        /// </summary>
        private readonly object _remountLocker = new object();
        /// <summary>
        /// Evaluated on the first read of IsExchangeInstalled and fixed afterwards, so
        /// StopExchangeServer and StartExchangeServer get the same answer even if cached metadata
        /// changes between them.
        /// </summary>
        private readonly Lazy<bool> _isExchangeInstalled;

        /// <summary>
        /// Database list built in InitializeJobInternal and read by DismountDatabases. It is an
        /// empty instance for targets other than Machine or when a disk map is given.
        /// </summary>
        private RemountDatabases _remountDatabases;
        /// <summary>
        /// Loaded in InitializeJobInternal. The naming helpers, ReportingComponent,
        /// UsedVolumeImagesIds and CreateRollbackRequest all read it, so they need initialization
        /// to have run first.
        /// </summary>
        private IRecoveryPoint _recoveryPoint;
        /// <summary>
        /// Created at the start of DoRollbackInternal and supplies the credentials in
        /// StartRollbackRequest. It is set back to null after disposal, so a second
        /// DestroyReplayEngineAccount call does nothing.
        /// </summary>
        private IEphemeralAccount _replayEngineAccount;
        /// <summary>
        /// Result of DismountDatabases, i.e. what must be remounted afterwards. It is null when
        /// there was no dismount work.
        /// </summary>
        private RemountDatabases _databasesForRemount;
        /// <summary>
        /// Background task started by RollbackVolumeStatusCallback during instant rollback. It
        /// stays null unless started and is awaited in DoRollbackInternal's inner finally.
        /// </summary>
        private Task _remountTask;

        /// <summary>
        /// Initializes a new instance of the <see cref="RollbackJob"/> class.
        /// </summary>
        /// <param name="request">Rollback job request.</param>
        public RollbackJob(RollbackJobRequest request)
            : base(request)
        {
            _lockObj = new object();
            // AgentsProvider is a settable property and cannot be assigned while the constructor
            // runs. Deferring HasAgentExchangeInstalled until first access lets it read the
            // provider once dependencies are set.
            _isExchangeInstalled = new Lazy<bool>(HasAgentExchangeInstalled);
        }

        /// <summary>
        /// Gets job request.
        /// </summary>
        public new RollbackJobRequest Request
        {
            // The cast holds because the only constructor accepts a RollbackJobRequest.
            get { return (RollbackJobRequest)base.Request; }
        }

        [ExternalDependency]
        public IRollbackJobHelper RollbackJobHelper { get; set; }

        [ExternalDependency]
        public IRemountDatabasesBuilder RemountDatabasesBuilder { get; set; }

        [ExternalDependency]
        public IAgentsProvider AgentsProvider { get; set; }

        [ExternalDependency]
        public IReplayEngineService ReplayEngineService { get; set; }

        [ExternalDependency]
        public IRecoveryPointsProvider RecoveryPointsProvider { get; set; }

        [ExternalDependency]
        public IAgentsRecoveryPointsProvider AgentsRecoveryPointsProvider { get; set; }

        [ExternalDependency]
        public IRollbackService RollbackService { get; set; }

        [SuppressMessage("Microsoft.Naming", "CA1704:IdentifiersShouldBeSpelledCorrectly", MessageId = "Сore", Justification = "Core is the Core")]
        [ExternalDependency]
        public ICoreCallbackServiceConfigurationFactory СoreCallbackServiceConfigurationFactory { get; set; }

        [ExternalDependency]
        public IRemountDatabasesService RemountDatabasesService { get; set; }

        [ExternalDependency]
        public IMetadataCacheService MetadataCacheService { get; set; }

        [ExternalDependency]
        public IDeltaRollbackHelper DeltaRollbackHelper { get; set; }

        [ExternalDependency]
        public IBackgroundJobInstanceBuilder BackgroundJobInstanceBuilder { get; set; }

        [ExternalDependency]
        public IExchangeServerCommandExecutor ExchangeServerCommandExecutor { get; set; }

        [ExternalDependency]
        public ICloudCertificateService CloudCertificateService { get; set; }

        [ExternalDependency]
        public ICloudChannelFactory<ICommandsService> CommandsServiceChannelFactory { get; set; }

        public IEnumerable<string> UsedVolumeImagesIds
        {
            get
            {
                // Takes the recovery point's images whose id is a key of the disk or volume map
                // and expands each into its image chain. Distinct drops ids that occur in more
                // than one chain. Example: chains [A, base1] and [B, base1] give A, base1, B.
                return _recoveryPoint.VolumeImages
                    .Where(recoveryPointVolumeImage =>
                        Request.SourceTargetDisksMap.ContainsKey(recoveryPointVolumeImage.Id) ||
                        Request.SourceTargetVolumesMap.ContainsKey(recoveryPointVolumeImage.Id))
                    .SelectMany(recoveryPointVolumeImage => recoveryPointVolumeImage.GetImageChain(), (recoveryPointVolumeImage, volumeImage) => volumeImage.Id)
                    .Distinct();
            }
        }

        /// <summary>
        /// The target agent the rollback writes to, not the source agent in Request.AgentIds.
        /// </summary>
        public Guid CurrentAgentId => Request.Target.AgentId;

        /// <summary>
        /// Gets or sets start rollback agent request.
        /// </summary>
        public StartRollbackRequest StartRollbackRequest { get; private set; }

        /// <summary>
        /// Gets or sets agent client.
        /// </summary>
        public IAgentClient AgentClient { get; private set; }

        /// <summary>
        /// Gets ReplayRecoveryConsole (RRC) IP address.
        /// </summary>
        public string RrcIpAddress => Request.Target.RrcIpAddress;

        /// <summary>
        /// Gets background job reporting component.
        /// </summary>
        public override IBackgroundJobReportingComponent ReportingComponent
        {
            get
            {
                // The reporting component is chosen by target type. Both variants receive
                // VolumeNames and the recovery point timestamp, so _recoveryPoint must already be
                // loaded.
                return IsReplayRecoveryConsoleTargetType
                    ? ReportingComponentsFactory.CreateRollbackJobReportingComponent(this, VolumeNames, _recoveryPoint.UtcCreateTimestamp, Request.AgentIds)
                    : ReportingComponentsFactory.CreateRollbackToRecoveryInstanceReportingComponent(this, VolumeNames, _recoveryPoint.UtcCreateTimestamp, Request.AgentIds);
            }
        }

        /// <summary>
        /// Gets job action internal.
        /// </summary>
        protected override Action JobActionInternal
        {
            // Hands DoRollbackInternal to the base class as the job body.
            get { return DoRollbackInternal; }
        }

        private bool IsReplayRecoveryConsoleTargetType
        {
            get { return Request.Target.Type == RollbackTargetType.ReplayRecoveryConsole; }
        }

        private string VolumeNames
        {
            get
            {
                // Volume and disk maps take precedence, and both use GetVolumeNamesForRollingBack,
                // which unions the keys of both maps. Auto-partition source ids are used only when
                // both maps are empty; otherwise a localized placeholder is returned.
                if (Request.SourceTargetVolumesMap.Any() || Request.SourceTargetDisksMap.Any())
                {
                    return GetVolumeNamesForRollingBack();
                }

                if (Request.AutoPartitionInputs != null && Request.AutoPartitionInputs.SourceVolumeIds.Count > 0)
                {
                    return GetVolumeNamesForRollingBackToRecoveryConsole();
                }

                return RollbackLocalization.UnknownVolumeNames;
            }
        }

        private string RecoveryPointTimeString
        {
            get
            {
                // Queries the provider on every read instead of reusing _recoveryPoint. For cloud
                // requests, Single throws unless Request.AgentIds holds exactly one id.
                var recoveryPoint = Request.IsTriggeredFromCloud
                    ? RecoveryPointsProvider.GetCloudRecoveryPoint(
                        Request.AgentIds.Single(),
                        Request.RecoveryPointId)
                    : RecoveryPointsProvider.GetRecoveryPoint(
                        Request.RecoveryPointId);

                // A missing point yields an empty string, so summary formatting still succeeds.
                if (recoveryPoint == null)
                {
                    return string.Empty;
                }

                // Converts UTC to local time and formats it with the localization culture.
                return recoveryPoint.UtcCreateTimestamp.ToLocalTime().ToString(RollbackLocalization.Culture);
            }
        }

        private bool IsExchangeInstalled
        {
            get { return _isExchangeInstalled.Value; }
        }

        /// <summary>
        /// Cancels job.
        /// </summary>
        public override void Cancel()
        {
            // Base cancellation runs first. The agent is asked to cancel only once
            // DoRollbackInternal has created the client, because before that nothing has been
            // started on the agent.
            base.Cancel();

            if (AgentClient != null)
            {
                Phase = RollbackLocalization.CancelingRollback;
                AgentClient.CancelRollback();
            }
        }

        /// <summary>
        /// Initializes job internal.
        /// </summary>
        protected override void InitializeJobInternal()
        {
            // Cloud requests load the point through a wrapper that logs failures; local requests
            // load it directly by id.
            if (Request.IsTriggeredFromCloud)
            {
                InitializeCloudRollback();
            }
            else
            {
                _recoveryPoint = RecoveryPointsProvider.GetRecoveryPoint(Request.RecoveryPointId);
            }

            // Databases are considered only for Machine targets doing volume-level rollback. A
            // disk map or a console target gets an empty list instead.
            _remountDatabases = Request.Target.Type == RollbackTargetType.Machine && !Request.SourceTargetDisksMap.Any()
                ? RemountDatabasesBuilder.BuildRemountDatabasesList(Request, _recoveryPoint).RemountDatabases
                : new RemountDatabases();
            // Composed here because it needs _recoveryPoint, which was loaded just above.
            Summary = ComposeSummaryText();
            // Registers UnpinWritableVolumeImages through the base job's ContinueWith. If any step
            // above throws, it is not registered.
            ContinueWith(UnpinWritableVolumeImages);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Disposing the job also disposes the ephemeral account.
                // DestroyReplayEngineAccount is safe to call again after the job body already ran
                // it.
                DestroyReplayEngineAccount();
            }

            base.Dispose(disposing);
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes",
            Justification = "Expected")]
        private void InitializeCloudRollback()
        {
            try
            {
                // Uses the first agent id. Any exception is logged and rethrown with its original
                // stack, so initialization still fails.
                _recoveryPoint = RecoveryPointsProvider.GetCloudRecoveryPoint(
                    Request.AgentIds.First(),
                    Request.RecoveryPointId);
            }
            catch (Exception exception)
            {
                var errorMessage = string.Format(
                    CultureInfo.InvariantCulture,
                    "Failed to create cloud recovery point");
                Logger.ErrorException(exception, errorMessage);
                throw;
            }
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes",
            Justification = "this should not throw")]
        private void UnpinWritableVolumeImages()
        {
            // The inner catch is per image, so one failure does not stop the rest from being
            // unpinned. The outer catch covers failures while enumerating the images. Nothing
            // escapes this method.
            try
            {
                foreach (var volumeImage in _recoveryPoint.VolumeImages)
                {
                    try
                    {
                        volumeImage.UnpinWritableVersion();
                    }
                    catch (Exception exception)
                    {
                        Logger.ErrorException(exception, "Error unpinning writable (if it exists) for volume image {0}", volumeImage.Id);
                    }
                }
            }
            catch (Exception exception)
            {
                Logger.ErrorException(exception, "Error caught while unpinning writable images for recovery point {0}", Request.RecoveryPointId);
            }
        }

        [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling",
            Justification = "Ok")]
        [SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity",
            Justification = "Ok")]
        private void DoRollbackInternal()
        {
            try
            {
                // SingleOrDefault throws if more than one agent id is given and yields Guid.Empty
                // if none is given.
                var agentId = Request.AgentIds.SingleOrDefault();
                // Created first so its credentials are ready for CreateRollbackRequest. The outer
                // finally disposes it on every exit path.
                _replayEngineAccount = ReplayEngineService.GenerateEphemeralAccount(agentId);

                // An unknown source agent is only logged; the rollback continues.
                if (!AgentsProvider.AllKnownAgents.ContainsKey(agentId))
                {
                    Logger.Warn("Source agent with id '{0}' has not been found", agentId);
                }

                // Created before dismounting. DismountDatabases and RemountDatabases create a
                // client themselves only if this is still null.
                AgentClient = CreateAgentClient();
                // This sits outside the inner try. If dismount throws, remount, the Exchange
                // restart and finalization are skipped, but the outer finally still fetches the
                // log and destroys the account.
                _databasesForRemount = DismountDatabases();

                try
                {
                    // Order matters: the Exchange server is stopped and Hyper-V targets are
                    // initialized before any rollback request reaches the agent.
                    StopExchangeServer();
                    InitRollback();

                    // Auto-partition wins whenever target disk numbers exist. If neither it nor
                    // any map applies, no rollback is started, but the status check below still
                    // runs.
                    if (Request.AutoPartitionInputs != null && Request.AutoPartitionInputs.TargetDiskNumbers.Count > 0)
                    {
                        DoAutoPartitionRollbackInternal();
                    }
                    else if (Request.SourceTargetDisksMap.Any() || Request.SourceTargetVolumesMap.Any())
                    {
                        DoRegularRollbackInternal();
                    }

                    // Turns a failure reported by the agent into an exception before the cleanup
                    // in the finally block.
                    ThrowIfRollbackFailed();
                }
                finally
                {
                    // Waits for an early remount so it does not run at the same time as the
                    // remount below. Wait honours the job token and rethrows a faulted task's
                    // errors as AggregateException.
                    if (_remountTask != null && !_remountTask.IsCompleted)
                    {
                        _remountTask.Wait(CancellationToken);
                    }

                    // Fresh status query taken after the rollback has ended or failed.
                    var status = AgentClient.GetRollbackMountDismountStatus();

                    // Any listed action in the results counts as dismount not completed. For
                    // example, a single DismountPriorSnapshot result makes this false, so
                    // RemountDatabases is skipped, but the Exchange restart and FinalizeRollback
                    // still run.
                    var dismountIsCompletedSuccessfully = !status.MountDismountStatus.MountDismountResults.Any(x =>
                        x.MountDismountAction == MountDismountAction.DismountAgainstReadOnlyVolumeShadowCopy ||
                        x.MountDismountAction == MountDismountAction.DismountAgainstReadOnlyVolumeShadowCopyPhase2 ||
                        x.MountDismountAction == MountDismountAction.AttachedMyVolShadowOnReadWrite ||
                        x.MountDismountAction == MountDismountAction.AttachedMyVolShadowOnReadWritePhase2 ||
                        x.MountDismountAction == MountDismountAction.DismountAgainstExplicitVolumeShadowCopyDevice ||
                        x.MountDismountAction == MountDismountAction.DismountAgainstExplicitVolumeShadowCopyDevicePhase2 ||
                        x.MountDismountAction == MountDismountAction.DismountPriorSnapshot ||
                        x.MountDismountAction == MountDismountAction.DismountPriorSnapshotPhase2 ||
                        x.MountDismountAction == MountDismountAction.DismountAgainstDifferencingShadowOnReadOnlyShadow ||
                        x.MountDismountAction == MountDismountAction.StateAnalysisPriorClearOldPointers);

                    if (dismountIsCompletedSuccessfully)
                    {
                        RemountDatabases();
                    }

                    StartExchangeServer();
                    FinalizeRollback();
                }
            }
            finally
            {
                RollbackJobHelper.GetBmrAgentLog(Request, AgentClient);
                DestroyReplayEngineAccount();
            }
        }

        private void InitRollback()
        {
            // Only Hyper-V clients need the extra init step. If the target agent is known, its
            // metadata cache is refreshed first.
            var hyperVClient = AgentClient as IHyperVRollbackAgentClient;
            if (hyperVClient != null)
            {
                if (AgentsProvider.AllAgents.ContainsKey(Request.Target.AgentId))
                {
                    ForceTargetAgentMetadataCacheUpdate();
                }
                hyperVClient.InitRollback(Request, CancellationToken);
            }
        }

        private void FinalizeRollback()
        {
            // Counterpart of InitRollback; other client types need no finalization.
            var hyperVClient = AgentClient as IHyperVRollbackAgentClient;
            if (hyperVClient != null)
            {
                hyperVClient.FinalizeRollback();
            }
        }

        private void ThrowIfRollbackFailed()
        {
            var status = AgentClient.GetRollbackMountDismountStatus();
            // Throws only when the whole chain down to the server exception is non-null. Otherwise
            // it returns normally.
            var rollbackStatus = status.RollbackStatus;
            if (rollbackStatus?.FailureReason?.ServerException?.Exception != null)
                throw rollbackStatus.FailureReason.ServerException.Exception;
        }

        private void DoRegularRollbackInternal()
        {
            // create start rollback request
            Phase = RollbackLocalization.PerformingRollback;
            // Built after Phase is set, so progress shows the rollback phase while the agent
            // prepares the request data.
            StartRollbackRequest = CreateRollbackRequest();

            // and perform rollback
            try
            {
                AgentClient.StartRollback(StartRollbackRequest);
            }
            catch (WCFClientBase.ClientServerErrorException clientServerErrorException)
            {
                // If the inner exception is OperationAlreadyRunningException, the agent reports a
                // rollback already in progress and no cancel is sent. Any other failure cancels
                // the agent-side rollback. Every path rethrows.
                if (!(clientServerErrorException.InnerException is OperationAlreadyRunningException))
                {
                    AgentClient.CancelRollback();
                }

                throw;
            }
            catch
            {
                AgentClient.CancelRollback();
                throw;
            }

            // Reached only when StartRollback succeeded.
            PerformChildJobs(StartRollbackRequest);
        }

        private void DoAutoPartitionRollbackInternal()
        {
            // create start rollback request
            Phase = RollbackLocalization.PreparingTargetDisks;
            // Phase changes twice: first while the request is prepared, then while volumes are
            // rolled back.
            StartRollbackRequest = CreateRollbackRequest();

            // and perform rollback
            Phase = RollbackLocalization.RollingBackVolumes;

            try
            {
                AgentClient.StartRollback(StartRollbackRequest);
            }
            catch
            {
                AgentClient.CancelRollback();
                throw;
            }

            PerformChildJobs(StartRollbackRequest);
        }

        private RemountDatabases DismountDatabases()
        {
            // A null result here means nothing was dismounted, and RemountDatabases then skips its
            // work.
            if (_remountDatabases == null || !_remountDatabases.HasRemountWork)
            {
                Logger.Trace("There are no Exchange/SQL/Oracle Server databases to dismount/detach on agent {0}", Request.Target.AgentId);
                return null;
            }

            Phase = RollbackLocalization.DismountingExchangeSQLOracleServerDatabases;

            // Not reached from DoRollbackInternal, which creates the client first; this makes the
            // method usable without that setup.
            if (AgentClient == null)
            {
                AgentClient = CreateAgentClient();
            }

            try
            {
                return RemountDatabasesService.DismountDatabases(
                    _remountDatabases,
                    Request.Target.AgentId,
                    Request.RecoveryPointId,
                    Id,
                    Request.AutoRemountDatabases,
                    AgentClient);
            }
            catch (Exception exception)
            {
                // Logged at debug level and rethrown, so DoRollbackInternal aborts before the
                // inner try.
                Logger.DebugException(exception, "Dismount of Exchange/SQL/Oracle Server databases finished with errors. Please enable Trace-level logging to see details");
                throw;
            }
        }

        private void RemountDatabases()
        {
            // skip remount if auto-remount option was not selected
            if (!Request.AutoRemountDatabases)
            {
                Logger.Debug(
                    "'Auto-remount option wasn't selected. Skipping remount database phase of rollback job on agent {0} for recovery point {1}",
                    Request.Target.AgentId,
                    Request.RecoveryPointId);

                return;
            }

            // Nothing was dismounted, so there is nothing to remount.
            if (_databasesForRemount == null || !_databasesForRemount.HasRemountWork)
            {
                Logger.Trace("There are no Exchange/SQL/Oracle Server databases to remount/reattach on agent {0}", Request.Target.AgentId);
                return;
            }

            Phase = RollbackLocalization.RemountingExchangeSQLServerDatabases;

            if (AgentClient == null)
            {
                AgentClient = CreateAgentClient();
            }

            // The finally refreshes the agent cache even when mounting fails.
            // ForceTargetAgentMetadataCacheUpdate swallows its own errors, so the mount exception
            // is what propagates.
            try
            {
                try
                {
                    RemountDatabasesService.MountDatabases(_databasesForRemount, Request.Target.AgentId, Request.RecoveryPointId, Id, AgentClient);
                    // The Oracle databases are opened only after MountDatabases returns without
                    // error.
                    OpenOracleDatabasesAfterRestore();
                }
                catch (Exception exception)
                {
                    Logger.DebugException(exception, "Mount of Exchange/SQL/Oracle Server databases finished with errors. Please enable Trace-level logging to see details");
                    throw;
                }
            }
            finally
            {
                ForceTargetAgentMetadataCacheUpdate();
            }
        }

        private bool HasAgentExchangeInstalled()
        {
            // Defaults to false when the source agent is unknown or has no cached summary
            // metadata. This reads the source agent, not the target.
            var isExchange = false;
            var agentId = Request.AgentIds.SingleOrDefault();
            if (AgentsProvider.AllKnownAgents.ContainsKey(agentId))
            {
                var sourceAgent = AgentsProvider.AllKnownAgents[agentId];
                var metadata = sourceAgent.GetCachedSummaryMetadata();
                if (metadata != null)
                {
                    isExchange = metadata.IsExchangeInstalled;
                }
            }

            return isExchange;
        }

        private void StopExchangeServer()
        {
            // Requires a Machine target, the force-stop flag and an Exchange installation on the
            // source agent. The stop command itself goes to the target agent.
            if (Request.Target.Type == RollbackTargetType.Machine && Request.ForceStopExchangeServer && IsExchangeInstalled)
            {
                Phase = RollbackLocalization.StoppingExchangeServer;
                ExchangeServerCommandExecutor.StopExchangeServer(Request.Target.AgentId, Id, AgentClient, CancellationToken);
            }
        }

        private void StartExchangeServer()
        {
            // Guarded by the auto-restart flag instead of the force-stop flag, so the server can
            // be stopped without being restarted.
            if (Request.Target.Type == RollbackTargetType.Machine && Request.AutoRestartExchangeServer && IsExchangeInstalled)
            {
                Phase = RollbackLocalization.StartingExchangeServer;
                ExchangeServerCommandExecutor.StartExchangeServer(Request.Target.AgentId, Id, AgentClient, CancellationToken);
            }
        }

        private void OpenOracleDatabasesAfterRestore()
        {
            Logger.Debug("Start open mounted Oracle databases...");

            // Called only from RemountDatabases after its null check, so _databasesForRemount is
            // set here.
            OracleInstanceMetadataCredentialsCollection instances = _databasesForRemount.OracleInstances;
            RemountDatabasesService.OpenOracleDatabases(instances, AgentClient);
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes",
            Justification = "No metadata update exception should fail rollback job")]
        private void ForceTargetAgentMetadataCacheUpdate()
        {
            try
            {
                // Changes the visible Phase as a side effect. Errors are only logged, so a cache
                // failure never fails the rollback.
                Phase = RollbackLocalization.UpdatingMachinesDetailsInformation;
                MetadataCacheService.ForceAgentMetadataCacheUpdate(Request.Target.AgentId);
            }
            catch (Exception exception)
            {
                Logger.ErrorException(exception, "Failed to update metadata of agent {0} after rollback", Request.Target.AgentId);
            }
        }

        private void DestroyReplayEngineAccount()
        {
            if (_replayEngineAccount != null)
            {
                _replayEngineAccount.Dispose();
                _replayEngineAccount = null;
            }
        }

        private StartRollbackRequest CreateRollbackRequest()
        {
            var autoDetermineIp = ReplayEngineService.CurrentConfigurationIpAddress.Equals("0.0.0.0");
            if (autoDetermineIp)
            {
                try
                {
                    AgentClient.DeterminateAutomaticallyAcquiringReplayEngineAddress();
                }
                catch (WCFClientBase.ClientServerErrorException)
                {
                    Logger.Debug("The agent cannot determinate automatically acquiring Replay Engine address");
                    autoDetermineIp = false;
                }
            }

            // When auto-determining, the IPv4 field is sent as 0 and
            // AutomaticallyDetermineReplayEngineAddress tells the agent to resolve it.
            StartRollbackRequest request = new StartRollbackRequest
            {
                Domain = _replayEngineAccount.Domain,
                UserName = _replayEngineAccount.UserName,
                Password = _replayEngineAccount.Password,
                ReplayEngineIpv4Address = autoDetermineIp ? 0 : ReplayEngineService.IpAddress,
                ReplayEnginePort = ReplayEngineService.PortNumber,
                SecurityProvider = ReplayEngineSecurityProvider,
                AutomaticallyDetermineReplayEngineAddress = autoDetermineIp,
                NetworkTimeout = ReplayEngineService.AgentMountNetworkTimeout
            };
            // Callback configuration is created only for recovery console targets; machine targets
            // pass null.
            var callbackServiceConfiguration = Request.Target.Type == RollbackTargetType.ReplayRecoveryConsole
                ? СoreCallbackServiceConfigurationFactory.Create()
                : null;
            // RollbackJobHelper completes the request from the job id, job request, client,
            // recovery point and callback configuration.
            RollbackJobHelper.FillRollbackRequest(Id, Request, request, AgentClient, _recoveryPoint, callbackServiceConfiguration);
            return request;
        }

        [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling",
            Justification = "It is simple enough to be understandable")]
        private void PerformChildJobs(StartRollbackRequest rollbackRequest)
        {
            // check the cancellation token before doing anything
            CancellationToken.ThrowIfCancellationRequested();

            // add children jobs
            if (Request.SourceTargetDisksMap.Any())
            {
                AddDisksChildJobs(rollbackRequest);
            }

            if (Request.SourceTargetVolumesMap.Any())
            {
                AddVolumesChildJobs(rollbackRequest);
            }

            // check the cancellation token before doing anything
            CancellationToken.ThrowIfCancellationRequested();
            var tasks = new List<Task>();

            // wait for the children jobs to complete
            foreach (var childJob in ChildJobs)
            {
                childJob.StartJob();
                tasks.Add(childJob.Task);
            }

            try
            {
                // Cancelling the token makes WaitAll throw OperationCanceledException directly.
                // Faulted or cancelled children surface as AggregateException.
                Task.WaitAll(tasks.ToArray(), CancellationToken);
            }
            catch (AggregateException e)
            {
                // A child cancellation is reported as job cancellation when the job token is
                // cancelled. Any other child failure is rethrown unchanged.
                if (e.Flatten().InnerExceptions.Any(exception => exception is TaskCanceledException))
                {
                    CancellationToken.ThrowIfCancellationRequested();
                }
                else
                {
                    throw;
                }
            }
        }

        private void AddVolumesChildJobs(StartRollbackRequest rollbackRequest)
        {
            foreach (var volume in rollbackRequest.Volumes)
            {

                var volumeName = volume.VolumeName;
                var jobRequest = new VolumeRollbackJobRequest
                {
                    ParentBackgroundJob = this,
                    Target = Request.Target,

                    VolumeName = volumeName,
                    SourceName = volume.SourceVolumeName,
                    UsedCapacity = volume.UsedCapacity,
                    UpdateStatusDelegate = () => RollbackVolumeStatusCallback(volume)
                };

                var childJob = (IChildRollbackJob)BackgroundJobInstanceBuilder.CreateJob(jobRequest);
                AddChildJob(childJob);
            }
        }

        private void AddDisksChildJobs(StartRollbackRequest rollbackRequest)
        {
            foreach (var disk in rollbackRequest.Disks)
            {
                var diskName = disk.DiskName;
                var jobRequest = new DiskRollbackJobRequest
                {
                    ParentBackgroundJob = this,
                    DiskName = diskName,

                    Target = Request.Target,
                    SourceName = disk.SourceDiskName,
                    UsedCapacity = disk.SourceDiskCapacity,
                    UpdateStatusDelegate = () => RollbackDiskStatusCallback(disk),
                };

                var childJob = (IChildRollbackJob)BackgroundJobInstanceBuilder.CreateJob(jobRequest);
                AddChildJob(childJob);
            }
        }

        private VolumeRollbackStatus RollbackVolumeStatusCallback(VolumeRollbackSpecification volume)
        {
            lock (_lockObj)
            {
                // One agent query per callback. The lock keeps concurrent children from querying
                // and starting remounts at the same time.
                var mountDismountStatus = AgentClient.GetRollbackMountDismountStatus();
                // Early remount is considered only until the task exists.
                if (_remountTask == null)
                {
                    // True when the agent reports a different number of volume statuses than the
                    // map holds, or when some volume has zero bytes restored and no failure.
                    // Example: 2 mapped volumes and 2 statuses, both with bytes above zero, gives
                    // false, so with EnableInstant a remount starts.
                    var instantRecoveryFinished =
                        Request.SourceTargetVolumesMap.Values.Count !=
                        mountDismountStatus.RollbackStatus.VolumeStatuses.Count()
                        || mountDismountStatus.RollbackStatus.VolumeStatuses.Where(
                            x => x.BytesRestoredSoFar == 0).Any(y => y.FailureReason == null);
                    if (Request.EnableInstant && !instantRecoveryFinished)
                    {
                        lock (_remountLocker)
                        {
                            if (_remountTask == null)
                            {
                                // Passes the current Phase so StartRemountDatabases can restore it
                                // after changing it.
                                _remountTask = Task.Factory.StartNew(
                                    () => StartRemountDatabases(Phase));
                            }
                        }
                    }
                }

                // Returns null when no status matches the volume name and throws if two statuses
                // share it.
                return mountDismountStatus.RollbackStatus.VolumeStatuses.SingleOrDefault(x => x.Volume == volume.VolumeName);
            }
        }

        private DiskRollbackStatus RollbackDiskStatusCallback(DiskRollbackSpecification disk)
        {
            lock (_lockObj)
            {
                var mountDismountStatus = AgentClient.GetRollbackMountDismountStatus();

                return mountDismountStatus.RollbackStatus.DiskStatuses.SingleOrDefault(x => x.Disk == disk.DiskName);
            }
        }

        /// <summary>
        /// Both actions run even if the first fails. Their errors are thrown together as
        /// AggregateException, which surfaces through the Wait on _remountTask. Phase is restored
        /// only on success.
        /// </summary>
        private void StartRemountDatabases(string originalPhase)
        {
            var exceptions = new List<Exception>();
            PerformAction(StartExchangeServer, exceptions);
            PerformAction(RemountDatabases, exceptions);

            if (exceptions.Any())
            {
                throw new AggregateException(exceptions);
            }

            Phase = originalPhase;
        }

        private string ComposeSummaryText()
        {
            var agentDisplayName = AgentsRecoveryPointsProvider.GetAgentRecoveryPointsInfo(
                Request.AgentIds.SingleOrDefault()).AgentDisplayName;

            var rpStatus = _recoveryPoint.GetInfo().Status;

            var statusString = RecoveryPointsStatusString.RecoveryPointsStatusToString(rpStatus);

            if (Request.IsTriggeredFromCloud)
            {
                // Cloud recovery points get the repository type appended after a pipe.
                statusString += "|" + RepositoryType.Cloud;
            }

            // The product name appears only in recovery console target names.
            var productName = Request.Target.RrcType == RrcType.Urc
                ? WhiteLabelStrings.URCProductName
                : WhiteLabelStrings.LinuxLiveDVD;

            var targetDisplayName = Request.Target.Type == RollbackTargetType.ReplayRecoveryConsole
                ? SafeFormatter.Format(
                    RollbackLocalization.Culture,
                    RollbackLocalization.UnionURCNameWithIPTemplate,
                    productName,
                    Request.Target.RrcIpAddress)
                : AgentsProvider.AllKnownAgents[Request.Target.AgentId].DisplayName;

            // Priority is volume map, then auto-partition ids, then disk map, then a generic text.
            if (Request.SourceTargetVolumesMap.Any())
            {
                return SafeFormatter.Format(
                       RollbackLocalization.Culture,
                       RollbackLocalization.RollingBackVolumesTo,
                       GetVolumeNamesForRollingBack(),
                       agentDisplayName,
                       GetTargetVolumeNamesForRollingBack(),
                       targetDisplayName,
                       RecoveryPointTimeString,
                       statusString);
            }
            else if (Request.AutoPartitionInputs != null && Request.AutoPartitionInputs.SourceVolumeIds.Count > 0)
            {
                return SafeFormatter.Format(
                       RollbackLocalization.Culture,
                       RollbackLocalization.RollingBackToRecoveryConsole,
                       GetVolumeNamesForRollingBackToRecoveryConsole(),
                       agentDisplayName,
                       targetDisplayName,
                       RecoveryPointTimeString,
                       statusString);
            }
            else if (Request.SourceTargetDisksMap.Count > 0)
            {
                return SafeFormatter.Format(
                       RollbackLocalization.Culture,
                       RollbackLocalization.RollingBackDisksTo,
                       GetDiskNamesForRollingBack(),
                       agentDisplayName,
                       GetTargetDiskNamesForRollingBack(),
                       targetDisplayName,
                       RecoveryPointTimeString,
                       statusString);
            }

            return RollbackLocalization.RollingBackVolumes;
        }


        private string GetVolumeNamesForRollingBack()
        {
            // Union also removes ids that appear as keys in both maps.
            return SelectDeviceNames(Request.SourceTargetVolumesMap.Keys.Union(Request.SourceTargetDisksMap.Keys));
        }

        private string GetVolumeNamesForRollingBackToRecoveryConsole()
        {
            // there can be multiple sourceIds
            // all volumes share same data -> visible name can be only for the first requested
            return SelectDeviceNames(Request.AutoPartitionInputs.SourceVolumeIds);
        }

        private string GetDiskNamesForRollingBack()
        {
            return SelectDeviceNames(Request.SourceTargetDisksMap.Keys);
        }

        private string SelectDeviceNames(IEnumerable<string> volumeIdsMap)
        {
            // Names follow the order of the recovery point's images, not the order of the ids
            // passed in. Example: ids {b, a} with images [a → C:, b → D:] give "C:, D:". Empty
            // input gives an empty string.
            return string.Join(
                CommaAndSpace,
                _recoveryPoint.VolumeImages
                    .Where(x => volumeIdsMap.Contains(x.Id))
                    .Distinct()
                    .Select(v => v.VolumeName));
        }

        private string GetTargetVolumeNamesForRollingBack()
        {
            // Target names come in the map's enumeration order, which can differ from the source
            // name order.
            return string.Join(CommaAndSpace, Request.SourceTargetVolumesMap.Values.Select(x => x.DisplayName));
        }

        private string GetTargetDiskNamesForRollingBack()
        {
            return string.Join(CommaAndSpace, Request.SourceTargetDisksMap.Values.Select(x => x.Name));
        }

        private IAgentClient CreateAgentClient()
        {
            // RollbackService chooses the client type from the target; InitRollback and
            // FinalizeRollback test it for the Hyper-V interface.
            return RollbackService.GetAgentClient(Request.Target);
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes",
            Justification = "Add exception to exceptions list")]
        private static void PerformAction(Action action, ICollection<Exception> exceptions)
        {
            // Collects the exception instead of throwing, so StartRemountDatabases can go on to
            // its next action.
            try
            {
                action();
            }
            catch (Exception exception)
            {
                exceptions.Add(exception);
            }
        }
    }
}
