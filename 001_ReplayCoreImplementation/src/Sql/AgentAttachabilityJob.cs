/*
 * Runs a SQL Server attachability check over the complete recovery point selected for each
 * protection group of one protected agent. DoAgentAttachability first filters the groups. It
 * records a failure for a group with no complete point, for an agent whose version rules out an
 * agent-side check, and for a point already mounted for writing. It drops points with no SQL
 * databases, or with system databases only, without an error. Each remaining point is then checked
 * in turn by a checker from the factory, whose phase changes are copied into this job's Phase. All
 * failures go into one shared list and are raised together at the end, so only cancellation ends
 * the run early.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading;
using Replay.Common.Contracts.CollectionAlgorithms;
using Replay.Common.Contracts.Sql;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.Events.EventDefinitions.Attachability.RecoveryPoint;
using Replay.Core.Contracts.Mounts;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Contracts.RecoveryPoints.Components.Sql;
using Replay.Core.Contracts.Sql;
using Replay.Core.Contracts.Utilities;
using Replay.Core.Implementation.BackgroundJobs;
using Replay.Core.Implementation.Mounts;
using Replay.Localization.Base.Contracts;
using Replay.Reporting.Contracts;

namespace Replay.Core.Implementation.Sql
{
    [SuppressMessage("Microsoft.Design", "CA1063:ImplementIDisposableCorrectly", Justification = "It's correct.")]
    [BackgroundJobStaticInfo(BackgroundJobType.AttachabilityAgent, IsCancelable = true, JobProgressUnitName = "none")]
    public sealed class AgentAttachabilityJob : ChildBackgroundJob, IAgentAttachabilityJob
    {
        /// <summary>
        /// Agents whose last known major version equals this value get a recorded failure instead
        /// of an agent-side check. Only the major part is compared, so any minor or build number
        /// under it matches.
        /// </summary>
        private const int UnsupportedAgentSideAttachabilityCheckAgentVersion = 5;

        /// <summary>
        /// Shared by the filtering loop and every per-point check; errors pile up here and are only
        /// thrown once all points have been handled.
        /// </summary>
        private readonly System.Collections.Generic.ICollection<System.Exception> _exceptions = new Collection<Exception>();

        public AgentAttachabilityJob(AgentAttachabilityJobRequest request) : base(request)
        {
        }

        // Note: Do not remove, cast is used to to narrow type.
        public new AgentAttachabilityJobRequest Request => (AgentAttachabilityJobRequest)base.Request;

        [ExternalDependency]
        public IRecoveryPointsService RecoveryPointsService { get; set; }

        [ExternalDependency]
        public ILocalMountService LocalMountService { get; set; }
        
        [ExternalDependency]
        public ISqlService SqlService { get; set; }

        [ExternalDependency]
        public IRecoveryPointAttachabilityCheckerFactory RecoveryPointAttachabilityCheckerFactory { get; set; }

        [ExternalDependency]
        public ICompleteRecoveryPointsSelector RecoveryPointsSelector { get; set; }

        [ExternalDependency]
        public IAgentsProvider AgentsProvider { get; set; }

        public override IBackgroundJobReportingComponent ReportingComponent => ReportingComponentsFactory.CreateAgentAttachabilityJobReportingComponent(this);

        protected override System.Action JobActionInternal => DoAgentAttachability;

        /// <summary>
        /// Sets the pending phase and a summary naming the agent from the request before the job
        /// action runs.
        /// </summary>
        protected override void InitializeJobInternal()
        {
            Phase = SqlLocalization.JobPhasePending;
            Summary = SafeFormatter.Format(SqlLocalization.Culture, SqlLocalization.PerformingAttachabilityCheckOnAgent,
                Request.AgentName);
        }

        [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling", Justification = "Appleared after migration to latest CA")]
        private void DoAgentAttachability()
        {
            // Keys name the protection group and are used in messages; a null value means the
            // group has no complete recovery point.
            var rpGroupsWithCompleteRps = GetCompleteRecoveryPointsByProtectionGroups();
            var recoveryPointsToCheck = new Dictionary<string, IRecoveryPoint>();
            foreach (var item in rpGroupsWithCompleteRps)
            {
                if (item.Value == null)
                {
                    _exceptions.Add(new AttachabilityCheckFailedException(
                        SafeFormatter.Format(SqlLocalization.Culture,
                            SqlLocalization.CannotPerformAttachabilityCheckForProtectionGroupOnAgentBecauseNoCompleteRecoveryPointForThisGroup,
                            item.Key, Request.AgentName)));
                    continue;
                }

                // The version gate applies only when agent-side checking is on; an agent the
                // provider returns as null skips the gate and goes on to the remaining filters.
                if (Request.AttachabilitySettings.IsAgentSideAttachabilityEnabled)
                {
                    var protectedAgent = AgentsProvider.ProtectedAgents[item.Value.AgentId];
                    if (protectedAgent != null)
                    {
                        var agentLastKnownVersion = protectedAgent.GetAgentLastKnownVersion();
                        if (agentLastKnownVersion.Major == UnsupportedAgentSideAttachabilityCheckAgentVersion)
                        {
                            _exceptions.Add(new AttachabilityCheckFailedException(
                            SafeFormatter.Format(SqlLocalization.Culture,
                                SqlLocalization.AgentDoesNotSupportAgentSideAttachabilityCheck,
                                WhiteLabelingService.WhiteLabelingInfo.AgentProductName, agentLastKnownVersion)));

                            continue;
                        }
                    }
                }

                // A point already mounted writable is not checked, and this counts as an error
                // rather than a quiet skip.
                if (LocalMountService.IsRecoveryPointMountedForWriting(item.Value))
                {
                    _exceptions.Add(new InvalidOperationException(SafeFormatter.Format(SqlLocalization.Culture,
                            SqlLocalization.RecoveryPointIsAlreadyMountedForWriting, item.Value.Id)));
                    continue;
                }

                // Points with no SQL Server databases in any volume image are dropped without an
                // error or event.
                var containsSqlServerDatabases =
                    item.Value.VolumeImages.Any(vi => vi.GetSummaryInfo().VolumeImageComponents.HasSqlServerDatabases);
                if (!containsSqlServerDatabases)
                {
                    continue;
                }

                // True when every volume image has no component header, no SQL Server component,
                // or only instances holding system databases only. For example, one image whose
                // two instances both hold system databases only yields true, and the point is
                // skipped with an event; one instance with a user database yields false, and the
                // point is kept.
                var hasSqlServerUserDatabases =
                    item.Value.VolumeImages.All(vi => vi.Header.VolumeImageComponents == null ||
                                                      vi.Header.VolumeImageComponents.SqlServerComponents == null ||
                                                      vi.Header.VolumeImageComponents.SqlServerComponents.Instances.All(i => i.HasSystemDatabasesOnly));
                if (hasSqlServerUserDatabases)
                {
                    // The skip event names the request's first agent id, so the request must hold
                    // at least one.
                    EventGenerator.GenerateEvent<RecoveryPointAttachabilitySkippedEvent, RecoveryPointAttachabilitySkippedEventDetailsInfo>(
                        new RecoveryPointAttachabilitySkippedEventDetailsInfo(item.Value.DisplayName, Request.AgentIds.First(), SqlLocalization.RecoveryPointInstancesContainSystemDatabasesOnly));
                    continue;
                }

                recoveryPointsToCheck.Add(item.Key, item.Value);
            }

            // Checks run one after another only after all filtering, so a filter failure for one
            // group never stops other groups from being checked.
            foreach (var recoveryPoint in recoveryPointsToCheck.Select(x => x.Value))
            {
                DoRecoveryPointAttachabilityCheck(recoveryPoint);
            }

            // Raised even when some points passed; any recorded error fails the whole agent job.
            if (_exceptions.Any())
            {
                throw new AggregateException(SafeFormatter.Format(SqlLocalization.Culture, SqlLocalization.AttachabilityCheckFailedForProtectedMachine, Request.AgentName), _exceptions);
            }
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Shouldn't throw exceptions outside, except if job has been canceled")]
        private void DoRecoveryPointAttachabilityCheck(IRecoveryPoint recoveryPoint)
        {
            Phase = SafeFormatter.Format(SqlLocalization.Culture, SqlLocalization.PhasePerformingAttachabilityCheckOfSQLDatabaseForRecoveryPoint, recoveryPoint.DisplayName);
            // The checker is disposed only after the finally block has unlocked its images and
            // removed the phase handler.
            using (var attachabilityChecker = RecoveryPointAttachabilityCheckerFactory.Create(recoveryPoint, Request.AttachabilitySettings, Id))
            {
                // Any exception from one point other than a cancellation is recorded, so the
                // remaining points are still checked.
                try
                {
                    // Images are locked before the phase handler is attached; the finally block
                    // undoes both even if the check throws.
                    attachabilityChecker.LockImages();
                    attachabilityChecker.PhaseChanged += this.SetPhase;

                    attachabilityChecker.DoRecoveryPointAttachabilityCheck(CancellationToken);
                    // The checker records a cancellation among its errors instead of throwing it.
                    CancellationToken.ThrowIfCancellationRequested();

                    var errors = attachabilityChecker.GetErrors();
                    if (errors != null && errors.Any())
                    {
                        _exceptions.AddRange(errors);
                    }
                }
                catch (OperationCanceledException)
                {
                    // Cancellation is rethrown so the outer loop stops and no aggregate is built;
                    // the general catch below would otherwise swallow it.
                    throw;
                }
                catch (Exception e)
                {
                    // Any other failure is stored so the next recovery point is still checked.
                    _exceptions.Add(e);
                }
                finally
                {
                    attachabilityChecker.UnlockImages();
                    attachabilityChecker.PhaseChanged -= this.SetPhase;
                }
            }
        }

        private IDictionary<string, IRecoveryPoint> GetCompleteRecoveryPointsByProtectionGroups()
        {
            // SingleOrDefault passes the one agent id, or the default when the list is empty, and
            // throws if the request carries more than one.
            return RecoveryPointsSelector.GetCompleteRecoveryPointsByProtectionGroups(Request.AgentIds.SingleOrDefault());
        }

        private void SetPhase(object sender, EventArgs args)
        {
            // The cast holds because this handler is attached only to checkers in
            // DoRecoveryPointAttachabilityCheck.
            var attachabilityChecker = (IRecoveryPointAttachabilityChecker)sender;
            Phase = attachabilityChecker.Phase;
        }
    }
}
