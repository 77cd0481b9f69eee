/*
 * Runs a cancelable background job that checks whether the SQL databases in one recovery point can
 * be attached. It first validates the settings, the Core's SQL instances, the agent and the
 * recovery point's state, throwing at the first check that fails. It then gets a checker from the
 * factory, locks the images and subscribes to the checker's events. Next it creates one child job
 * per instance/database pair and runs the check, with checker events moving those children through
 * started, succeeded and failed. Afterwards images are unlocked and handlers detached, and any
 * child failure or cancellation becomes the parent's outcome. CODE_ANALYSIS is defined so the
 * conditional SuppressMessage attribute is kept.
 */
#define CODE_ANALYSIS

using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using Replay.Common.Contracts.Metadata;
using Replay.Localization.Base.Contracts;
using Replay.Common.Contracts.Sql;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.Events;
using Replay.Core.Contracts.Mounts;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Contracts.Sql;
using Replay.Core.Contracts.Utilities;
using Replay.Core.Implementation.BackgroundJobs;
using Replay.Core.Implementation.DatabaseChecks;
using Replay.Core.Implementation.Events;
using Replay.Core.Implementation.Mounts;
using Replay.Reporting.Contracts;

namespace Replay.Core.Implementation.Sql
{
    [SuppressMessage("Microsoft.Design", "CA1063:ImplementIDisposableCorrectly", Justification = "It's correct.")]
    [BackgroundJobStaticInfo(BackgroundJobType.RecoveryPointsAttachabilityJob, IsCancelable = true, JobProgressUnitName = "none")]
    public class RecoveryPointAttachabilityJob : ParentBackgroundJob, IRecoveryPointAttachabilityJob
    {
        /// <summary>
        /// Typed view of the base request. The cast throws InvalidCastException if the job was
        /// built with a request of another type.
        /// </summary>
        public new RecoveryPointAttachabilityJobRequest Request
        {
            get { return (RecoveryPointAttachabilityJobRequest)base.Request; }
        }

        /// <summary>
        /// Gives child-job keys of the form "instance: database"; for instance "SQL1" and database
        /// "Sales" the key is "SQL1: Sales".
        /// </summary>
        private const string DatabaseSpecificatorPattern = "{0}: {1}";

        public IEnumerable<string> UsedVolumeImagesIds
        {
            get
            {
                // Looks up the recovery point again on every read and copies the image ids into a
                // new array.
                return RecoveryPointsProvider.GetRecoveryPoint(Request.RecoveryPointId)
                    .VolumeImages
                    .Select(x => x.Id)
                    .ToArray();
            }
        }

        [ExternalDependency]
        public IRecoveryPointsProvider RecoveryPointsProvider { get; set; }

        [ExternalDependency]
        public ILocalMountService LocalMountService { get; set; }

        [ExternalDependency]
        public ISqlInstancesInteractor SqlInstancesInteractor { get; set; }

        [ExternalDependency]
        public ICheckJobHelperFactory CheckJobHelperFactory { get; set; }

        [ExternalDependency]
        public IBackgroundJobInstanceBuilder BackgroundJobInstanceBuilder { get; set; }

        [ExternalDependency]
        public IRecoveryPointAttachabilityCheckerFactory RecoveryPointAttachabilityCheckerFactory { get; set; }

        [ExternalDependency]
        public IAgentsProvider AgentsProvider { get; set; }

        /// <summary>
        /// Maps "instance: database" keys to child jobs. CreateChildJobs fills it and GetChildJob
        /// reads it. Add throws ArgumentException if the same instance and database name pair
        /// appears twice.
        /// </summary>
        private readonly Dictionary<string, IDatabaseAttachabilityJob> _databaseAttachabilityJobs = new Dictionary<string, IDatabaseAttachabilityJob>();

        /// <summary>
        /// An agent whose last known major version equals this value is rejected when agent-side
        /// checking is on.
        /// </summary>
        private const int UnsupportedAgentSideAttachabilityCheckAgentVersion = 5;

        /// <summary>
        /// Uses the invariant culture, so the keys built here and in GetChildJob match whatever the
        /// thread culture is.
        /// </summary>
        private static string GetDatabaseSpecificator(string instanceName, string databaseName)
        {
            return SafeFormatter.Format(CultureInfo.InvariantCulture, DatabaseSpecificatorPattern, instanceName, databaseName);
        }

        public bool IsAgentSideAttachabilityEnabled => Request.AttachabilitySettings.IsAgentSideAttachabilityEnabled;

        public RecoveryPointAttachabilityJob(RecoveryPointAttachabilityJobRequest request) : base(request)
        {
        }

        /// <summary>
        /// Builds a new reporting component on each read, fetching the recovery point for its
        /// display name.
        /// </summary>
        public override IBackgroundJobReportingComponent ReportingComponent
        {
            get
            {
                return ReportingComponentsFactory.CreateRecoveryPointAttachabilityJobReportingComponent(this,
                    RecoveryPointsProvider.GetRecoveryPoint(Request.RecoveryPointId).DisplayName);
            }
        }

        protected override Action JobActionInternal => DoRecoveryPointAttachabilityJobInternal;

        protected override void InitializeJobInternal()
        {
            Summary = SqlLocalization.RunningAttachabilityCheckOfRecoveryPoint;
        }

        /// <summary>
        /// Every validation below runs before any image is locked, so a failure here leaves nothing
        /// to release.
        /// </summary>
        private void DoRecoveryPointAttachabilityJobInternal()
        {
            Logger.Debug("Starting attachability job for recovery point {0}", Request.RecoveryPointId);
            AttachabilitySettings attachabilitySettings = Request.AttachabilitySettings;

            // With no instance configured on the Core and agent-side checking off, there is
            // nowhere to attach the databases.
            if (!Request.AttachabilitySettings.IsConfigured() && !IsAgentSideAttachabilityEnabled)
            {
                var message = SqlLocalization.ThereAreNoSQLServerInstancesConfiguredForAttachabilityCheckOnCore;
                var ex = new KnownJobErrorException(SqlLocalization.WrongSQLAttachabilitySettings, message);
                Logger.ErrorException(ex, "Failed to start nightly attachability job");
                throw ex;
            }

            // Each non-blank configured instance name must appear among the Core's supported
            // instances, compared case-sensitively. Example: with instances ["A","B"] on the Core,
            // Sql2012 set to "A" and the rest blank, the result is true. Setting Sql2014 to "C"
            // makes it false, which throws unless agent-side checking is on.
            string[] instancesOnCore = SqlInstancesInteractor.GetSupportedInstancesSummaryInfo().Select(x => x.Name).ToArray();
            var isInstanceOnCore = string.IsNullOrWhiteSpace(attachabilitySettings.Sql2005InstanceName) || instancesOnCore.Contains(attachabilitySettings.Sql2005InstanceName);
            isInstanceOnCore &= string.IsNullOrWhiteSpace(attachabilitySettings.Sql2008InstanceName) || instancesOnCore.Contains(attachabilitySettings.Sql2008InstanceName);
            isInstanceOnCore &= string.IsNullOrWhiteSpace(attachabilitySettings.Sql2008R2InstanceName) || instancesOnCore.Contains(attachabilitySettings.Sql2008R2InstanceName);
            isInstanceOnCore &= string.IsNullOrWhiteSpace(attachabilitySettings.Sql2012InstanceName) || instancesOnCore.Contains(attachabilitySettings.Sql2012InstanceName);
            isInstanceOnCore &= string.IsNullOrWhiteSpace(attachabilitySettings.Sql2014InstanceName) || instancesOnCore.Contains(attachabilitySettings.Sql2014InstanceName);
            isInstanceOnCore &= string.IsNullOrWhiteSpace(attachabilitySettings.Sql2016InstanceName) || instancesOnCore.Contains(attachabilitySettings.Sql2016InstanceName);
            isInstanceOnCore &= string.IsNullOrWhiteSpace(attachabilitySettings.Sql2017InstanceName) || instancesOnCore.Contains(attachabilitySettings.Sql2017InstanceName);
            if (!isInstanceOnCore && !IsAgentSideAttachabilityEnabled)
                throw new InvalidOperationException(SqlLocalization.WrongSqlAttachabilitySettingsInstanceName);

            IRecoveryPoint recoveryPoint = RecoveryPointsProvider.GetRecoveryPoint(Request.RecoveryPointId);

            if (IsAgentSideAttachabilityEnabled)
            {
                // If no agent comes back, the type and version checks are skipped. A missing agent
                // is still caught by the AllAgents.ContainsKey check further down.
                IAgent agent = AgentsProvider.AllAgents[recoveryPoint.AgentId];
                if (agent != null)
                {
                    var agentLastKnownVersion = AttachabilityHelper.GetAgentLastKnownVersion(agent);

                    // Recovery-points-only servers are refused agent-side checks regardless of
                    // version.
                    if (agent.AgentType == AgentType.BackupRecoveryPointsServer)
                    {
                        var error = SafeFormatter.Format(SqlLocalization.Culture, SqlLocalization.RecoveryPointOnlyDoesNotSupportAgentSideAttachabilityCheck, WhiteLabelingService.WhiteLabelingInfo.AgentProductName, WhiteLabelingService.WhiteLabelingInfo.CoreProductName);
                        throw new InvalidOperationException(error);
                    }

                    if (agentLastKnownVersion.Major == UnsupportedAgentSideAttachabilityCheckAgentVersion)
                    {
                        var error = SafeFormatter.Format(SqlLocalization.Culture, SqlLocalization.AgentDoesNotSupportAgentSideAttachabilityCheck, WhiteLabelingService.WhiteLabelingInfo.AgentProductName, agentLastKnownVersion);
                        throw new InvalidOperationException(error);
                    }
                }
            }

            // A recovery point already mounted for writing is rejected before the checker tries to
            // lock its images.
            if (LocalMountService.IsRecoveryPointMountedForWriting(recoveryPoint))
            {
                var errorMessage = SafeFormatter.Format(SqlLocalization.Culture, SqlLocalization.RecoveryPointIsAlreadyMountedForWriting, recoveryPoint.Id);
                var exception = new InvalidOperationException(errorMessage);
                Logger.ErrorException(exception, "Recovery point attachability check failed");
                throw exception;
            }

            if (!recoveryPoint.IsComplete)
            {
                var errorMessage = SafeFormatter.Format(SqlLocalization.Culture, SqlLocalization.AttachabilityCheckForRecoveryPointCannotBePerformedBecauseRecoveryPointIsIncomplete, recoveryPoint.DisplayName);
                var exception = new KnownJobErrorException(SqlLocalization.RecoveryPointIsIncomplete,
                    errorMessage);
                Logger.ErrorException(exception, "Attachability check cannot be performed: recovery point with id {0} is incomplete", recoveryPoint.DisplayName);
                throw exception;
            }

            // Agent-side checking needs the agent among AllAgents. The error text depends on
            // whether the agent is known as replicated from another Core or not.
            if (IsAgentSideAttachabilityEnabled && !AgentsProvider.AllAgents.ContainsKey(recoveryPoint.AgentId))
            {
                var errorMessage = string.Empty;
                KnownJobErrorException exception;

                if (AgentsProvider.ReplicatedAgents.ContainsKey(recoveryPoint.AgentId))
                {
                    var coreProduct = WhiteLabelingService.WhiteLabelingInfo.CoreProductName;
                    errorMessage = SafeFormatter.Format(SqlLocalization.Culture, SqlLocalization.AttachabilityCheckForRecoveryPointCannotBePerformedForReplicatedAgent, recoveryPoint.DisplayName, coreProduct);
                    var businessExceptionMessage = SafeFormatter.Format(SqlLocalization.Culture, SqlLocalization.RecoveryPointIsFromReplicatedMachine, coreProduct);
                    exception = new KnownJobErrorException(businessExceptionMessage, errorMessage);
                    Logger.ErrorException(exception, "Attachability check cannot be performed for the recovery point {0} because it is replicated from another {1}.", recoveryPoint.DisplayName, coreProduct);
                }
                else
                {
                    errorMessage = SafeFormatter.Format(SqlLocalization.Culture, SqlLocalization.AttachabilityCheckForRecoveryPointCannotBePerformedForAgentRecoveryPointOnly, recoveryPoint.DisplayName);
                    exception = new KnownJobErrorException(SqlLocalization.RecoveryPointIsRecoveryPointsOnlyMachine, errorMessage);
                    Logger.ErrorException(exception, "Attachability check cannot be performed on the protected machine: recovery point with id {0} it is a \"Recovery Points Only\" machine", recoveryPoint.DisplayName);
                }

                throw exception;
            }

            // Summary changes from the generic text set in InitializeJobInternal only once every
            // validation has passed.
            Summary = SafeFormatter.Format(SqlLocalization.Culture, SqlLocalization.PerformingAttachabilityCheckForRecoveryPoint, recoveryPoint.DisplayName);
            DoRecoveryPointAttachabilityCheck(recoveryPoint);
        }

        private void DoRecoveryPointAttachabilityCheck(IRecoveryPoint recoveryPoint)
        {
            // Disposal of the checker happens after the finally block has unlocked images and
            // detached handlers.
            using (var attachabilityChecker = RecoveryPointAttachabilityCheckerFactory.Create(recoveryPoint, Request.AttachabilitySettings, Id))
            {
                try
                {
                    // If LockImages throws, the finally block still runs UnlockImages, and
                    // removing handlers that were never added has no effect.
                    attachabilityChecker.LockImages();
                    attachabilityChecker.PhaseChanged += SetPhase;
                    attachabilityChecker.InstanceCheckFailed += InstanceCheckFailedHandler;
                    attachabilityChecker.DatabaseCheckStarted += DatabaseCheckStartedHandler;
                    attachabilityChecker.DatabaseCheckSucceeded += DatabaseCheckSucceededHandler;
                    attachabilityChecker.DatabaseCheckFailed += DatabaseCheckFailedHandler;
                    attachabilityChecker.DatabaseFileIsMissed += MissedDatabaseFilesFailureHandler;

                    // Child jobs must exist before the check starts, because the event handlers
                    // look them up. Events for a pair with no child are ignored by the handlers
                    // that use GetChildJob.
                    CreateChildJobs(attachabilityChecker.GetDatabasesForAttachability(), recoveryPoint);

                    attachabilityChecker.DoRecoveryPointAttachabilityCheck(CancellationToken);

                    // When every error is an OperationCanceledException and the token is
                    // cancelled, the job ends as cancelled. Any other mix, or an uncancelled
                    // token, is rethrown as an AggregateException.
                    var errors = attachabilityChecker.GetErrors();
                    if (errors != null && errors.Any())
                    {
                        if (errors.All(exception => exception is OperationCanceledException))
                        {
                            CancellationToken.ThrowIfCancellationRequested();
                        }
                        throw new AggregateException(errors);
                    }
                }
                finally
                {
                    attachabilityChecker.UnlockImages();
                    attachabilityChecker.PhaseChanged -= SetPhase;
                    attachabilityChecker.InstanceCheckFailed -= InstanceCheckFailedHandler;
                    attachabilityChecker.DatabaseCheckStarted -= DatabaseCheckStartedHandler;
                    attachabilityChecker.DatabaseCheckSucceeded -= DatabaseCheckSucceededHandler;
                    attachabilityChecker.DatabaseCheckFailed -= DatabaseCheckFailedHandler;
                    attachabilityChecker.DatabaseFileIsMissed -= MissedDatabaseFilesFailureHandler;
                }
            }

            // Failure is tested before cancellation, so if some children failed and others were
            // cancelled, the parent reports failure. The status guards stop a second throw when
            // the parent already has that status.
            var isAnyChildJobsFailed = this.ChildJobs.Any(x => x.Status == JobStatus.Failed);
            if (isAnyChildJobsFailed && this.Status != JobStatus.Failed)
            {
                throw new AttachabilityCheckFailedException(SqlLocalization.OneOrMoreOfChildDatabaseAttachabilityCheckJobsHaveFailed);
            }

            if (this.ChildJobs.Any(x => x.Status == JobStatus.Cancelled) && this.Status != JobStatus.Cancelled)
            {
                throw new OperationCanceledException();
            }
        }

        /// <summary>
        /// Fails every child of the instance. Unlike the per-database handlers, it does not check
        /// IsDone first.
        /// </summary>
        private void InstanceCheckFailedHandler(object sender, AttachabilityCheckEventArgs eventArgs)
        {
            IEnumerable<IDatabaseAttachabilityJob> instanceJobs = GetInstancesChildJobs(eventArgs.InstanceName);
            foreach (var job in instanceJobs)
            {
                job.SetJobFailed(eventArgs.FailureException);
            }
        }

        /// <summary>
        /// Marks a child started only once, and only if it is neither done nor already started.
        /// </summary>
        private void DatabaseCheckStartedHandler(object sender, AttachabilityCheckEventArgs eventArgs)
        {
            IDatabaseAttachabilityJob job = GetChildJob(eventArgs.InstanceName, eventArgs.DatabaseName);

            if (job != null && !job.IsDone && !job.HasStarted)
            {
                job.SetJobStarted();
            }
        }

        /// <summary>
        /// A child that is already done keeps its status, so a later success event cannot overwrite
        /// an earlier failure.
        /// </summary>
        private void DatabaseCheckSucceededHandler(object sender, AttachabilityCheckEventArgs eventArgs)
        {
            IDatabaseAttachabilityJob job = GetChildJob(eventArgs.InstanceName, eventArgs.DatabaseName);

            if (job != null && !job.IsDone)
            {
                job.SetJobSucceeded();
            }
        }

        private void DatabaseCheckFailedHandler(object sender, AttachabilityCheckEventArgs eventArgs)
        {
            IDatabaseAttachabilityJob job = GetChildJob(eventArgs.InstanceName, eventArgs.DatabaseName);

            if (job != null && !job.IsDone)
            {
                job.SetJobFailed(eventArgs.FailureException);
            }
        }

        /// <summary>
        /// Unlike the other handlers, this one matches database names case-insensitively and does
        /// not use the dictionary. Single throws InvalidOperationException when no child, or more
        /// than one, matches. The Cast throws if any child is not an IDatabaseAttachabilityJob.
        /// </summary>
        private void MissedDatabaseFilesFailureHandler(object sender, AttachabilityCheckEventArgs eventArgs)
        {
            IDatabaseAttachabilityJob job = ChildJobs.Cast<IDatabaseAttachabilityJob>().Single(
                j => String.CompareOrdinal(j.InstanceName, eventArgs.InstanceName) == 0
                     && String.Equals(eventArgs.DatabaseName, j.DatabaseName, StringComparison.OrdinalIgnoreCase));
            job.SetJobFailed(eventArgs.FailureException);
        }

        /// <summary>
        /// Creates one child per database under each instance key, registers it in the lookup
        /// dictionary and attaches it as a child. Each request links back to this job and carries
        /// the same agent ids.
        /// </summary>
        private void CreateChildJobs(IDictionary<string, IEnumerable<string>> instanceDatabases, IRecoveryPoint recoveryPoint)
        {
            foreach (var instance in instanceDatabases)
            {
                foreach (var database in instance.Value)
                {
                    var request = new DatabaseAttachabilityJobRequest
                    {
                        ParentBackgroundJob = this,
                        AgentIds = Request.AgentIds,
                        DatabaseName = database,
                        RecoveryPointName = recoveryPoint.DisplayName,
                        InstanceName = instance.Key
                    };

                    var databaseAttachabilityJob = (IDatabaseAttachabilityJob)BackgroundJobInstanceBuilder.CreateJob(request);
                    var key = GetDatabaseSpecificator(instance.Key, database);
                    _databaseAttachabilityJobs.Add(key, databaseAttachabilityJob);
                    AddChildJob(databaseAttachabilityJob);
                }
            }
        }

        private IEnumerable<IDatabaseAttachabilityJob> GetInstancesChildJobs(string instanceName)
        {
            // Matches instance names ordinally, that is case-sensitively, and returns an empty
            // sequence when none match.
            return ChildJobs.Cast<IDatabaseAttachabilityJob>().Where(x => String.CompareOrdinal(x.InstanceName, instanceName) == 0);
        }

        /// <summary>
        /// Returns null for an unknown pair, which the per-database handlers treat as "ignore this
        /// event".
        /// </summary>
        private IDatabaseAttachabilityJob GetChildJob(string instanceName, string databaseName)
        {
            var key = GetDatabaseSpecificator(instanceName, databaseName);
            if (!_databaseAttachabilityJobs.ContainsKey(key))
            {
                return null;
            }

            return _databaseAttachabilityJobs[key];
        }

        private void SetPhase(object sender, EventArgs args)
        {
            // The sender must be the checker itself, or the cast throws. Its current Phase is
            // copied onto this job.
            IRecoveryPointAttachabilityChecker recoveryPointAttachabilityChecker = (IRecoveryPointAttachabilityChecker)sender;
            Phase = recoveryPointAttachabilityChecker.Phase;
        }
    }
}
