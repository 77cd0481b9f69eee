/*
 * Runs a nightly SQL attachability check as a parent background job that starts one child job per
 * eligible protected agent and waits for all of them. The job action runs an optional PowerShell
 * prescript, reads the attachability settings once, then filters the requested agents. An agent is
 * dropped if the check is disabled, it is offline, it is an unsupported Windows 2003 setup, it has
 * no checkable SQL databases, or every recovery point has already been checked, and most of these
 * cases raise a skipped event. Children run in parallel, and their failures are gathered into one
 * AggregateException. A flag records that case and is read by ReportingComponent.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.Contracts;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading.Tasks;
using Replay.Common.Constants;
using Replay.Common.Contracts.PowerShellExecution;
using Replay.Core.Contracts;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.Events.EventDefinitions.Attachability.Nightly;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Contracts.RecoveryPoints.Components.Sql;
using Replay.Core.Contracts.Sql;
using Replay.Core.Contracts.Utilities;
using Replay.Core.Implementation.BackgroundJobs;
using Replay.Localization.Base.Contracts;
using Replay.Reporting.Contracts;


namespace Replay.Core.Implementation.Sql
{
   [BackgroundJobStaticInfo(
      BackgroundJobType.NightlyAttachabilityJob,
      IsCancelable = true,
      JobProgressUnitName = "none"
      )]
   [SuppressMessage("Microsoft.Design", "CA1063:ImplementIDisposableCorrectly", Justification = "It's correct.")]
   public class NightlyAttachabilityJob :
      ParentBackgroundJob,
      INightlyAttachabilityJob,
      IVolumeImagesUser
   {
      #region Constructors

      public NightlyAttachabilityJob(NightlyAttachabilityJobRequest request)
         : base(request)
      {
      }

      #endregion


      #region Properties

      /// <summary>
      /// The constructor only accepts NightlyAttachabilityJobRequest, so this cast of the base
      /// request holds.
      /// </summary>
      public NightlyAttachabilityJobRequest Request
      {
         get { return (NightlyAttachabilityJobRequest)base.Request; }
      }

      #endregion


      #region Dependencies

      [ExternalDependency]
      public IAgentsProvider AgentsProvider { get; set; }

      [ExternalDependency]
      public ISqlService SqlService { get; set; }

      [ExternalDependency]
      public ICompleteRecoveryPointsSelector RecoveryPointsSelector { get; set; }

      [ExternalDependency]
      public IBackgroundJobInstanceBuilder BackgroundJobInstanceBuilder { get; set; }

      #endregion


      #region IVolumeImagesUser

      public IEnumerable<string> UsedVolumeImagesIds
      {
         get
         {
            // The query is deferred, so each enumeration reads agent settings and recovery points
            // again. This looks agents up in AllKnownAgents, while CreateChildJobs uses
            // ProtectedAgents.
            var agentsForSearch = Request.AgentIds.Select(id => AgentsProvider.AllKnownAgents[id])
                                          .Where(agent => agent.Configuration.SqlSettings.Get().EnableNightlyAttachabilityCheck);

            var recoveryPoints = agentsForSearch.SelectMany(agent => RecoveryPointsSelector.GetCompleteRecoveryPointsByProtectionGroups(agent.Id).Values);
            var volumeImages = recoveryPoints.SelectMany(rp => rp.VolumeImages)
                                          .Where(vi => vi.GetSummaryInfo().VolumeImageComponents.HasSqlServerDatabases);

            return volumeImages.Select(vi => vi.Id);
         }
      }

      #endregion

      #region ParentBackgroundJob overrides

      public override IBackgroundJobReportingComponent ReportingComponent
      {
         // _isKnownChildJobsFailure is true only after the job has thrown the aggregated child
         // failures, so the reporting component can tell that failure from others.
         get { return ReportingComponentsFactory.CreateNightlyAttachabilityJobReportingComponent(this, _isKnownChildJobsFailure); }
      }

      #endregion

      #region INightlyAttachabilityJob

      public bool IsAgentSideAttachabilityEnabled
      {
         // This reads the settings on every access, not the snapshot that
         // DoNightlyAttachabilityJobInternal passes to the children.
         get { return SqlService.GetAttachabilitySettings().IsAgentSideAttachabilityEnabled; }
      }

      #endregion



      #region BackgroundJob overrides

      protected override Action JobActionInternal
      {
         get { return DoNightlyAttachabilityJobInternal; }
      }


      protected override void InitializeJobInternal()
      {
         Summary = string.Format(SqlLocalization.Culture, SqlLocalization.RunningNightlyAttachabilityCheck);
      }

      #endregion


      #region Implementation
      private void ExecutePowerShellPrescript()
      {
         ExecutePowerShellScript(ScriptName.NightlyAttachabilityPrescript);
      }

      private void ExecutePowerShellPostscript()
      {
         ExecutePowerShellScript(ScriptName.NightlyAttachabilityPostscript);
      }

      private void ExecutePowerShellScript(ScriptName scriptName)
      {
         // Both scripts do nothing unless the request is marked nightly. The script gets the job
         // type name and the whole request as named parameters.
         if (Request.IsNightlyJob)
         {
            var parameters = new Dictionary<string, object>()
            {
               { "JobClassName", JobType.ToString() },
               { "NightlyAttachabilityJobRequest", Request },
            };

            PowerShellExecutionService.RunPowerShellScriptFromFile(scriptName, parameters, CancellationToken);
         }
      }

      private void DoNightlyAttachabilityJobInternal()
      {
         Logger.Debug("Starting nightly attachability job");
         ExecutePowerShellPrescript();

         // The settings are read once here, so every child job and every agent check use the same
         // snapshot.
         var attachabilitySettings = SqlService.GetAttachabilitySettings();

         CreateChildJobs(attachabilitySettings);

         // With no child jobs the method returns without running the postscript.
         if (ChildJobs.Any())
         {
            var parallelOptions = new ParallelOptions() { CancellationToken = CancellationToken };
            // A count of zero or less leaves MaxDegreeOfParallelism at its default of -1, meaning
            // no limit, and -1 is what gets logged. A count of 3 runs at most three child jobs at
            // once.
            if (Request.SimultaneousJobsCount > 0)
            {
               parallelOptions.MaxDegreeOfParallelism = Request.SimultaneousJobsCount;
            }

            Logger.Debug("Number of simultaneous attachability jobs: {0}", parallelOptions.MaxDegreeOfParallelism);

            // Each worker starts one child and blocks until it ends, so ForEach returns only after
            // every child has finished or cancellation stops the loop.
            System.Threading.Tasks.Parallel.ForEach(ChildJobs, parallelOptions, x =>
            {
               x.StartJob();

               // A child's AggregateException is swallowed here. Its failure is read back from the
               // child's status after the loop.
               try
               {
                  x.Wait();
               }
               catch (AggregateException ex)
               {
                  // A cancellation inside a child rethrows only if this job's own token is
                  // cancelled. Otherwise a cancelled child is ignored, like any other child error.
                  if (ex.Flatten().InnerExceptions.Any(e => e is OperationCanceledException))
                  {
                     CancellationToken.ThrowIfCancellationRequested();
                  }
               }
            });

            // Only FinishedFailed children count. Each child's FailureReasonException becomes an
            // inner exception of the thrown AggregateException.
            var failedChildJobsExceptions = ChildJobs.Where(x => x.Status == JobStatus.FinishedFailed).Select(x => x.FailureReasonException).ToList();
            if (failedChildJobsExceptions.Any())
            {
               // The flag must be set before throwing so that ReportingComponent, read after the
               // failure, sees it.
               _isKnownChildJobsFailure = true;
               throw new AggregateException(SqlLocalization.OneOrMoreSQLDatabaseHasFailedAttachabilityCheck, failedChildJobsExceptions);
            }

            // The postscript runs only when children exist and none of them failed.
            ExecutePowerShellPostscript();
         }
      }

      private void CreateChildJobs(AttachabilitySettings attachabilitySettings)
      {
         // An agent whose nightly check is disabled is skipped silently, without an event.
         var protectedAgentsForSearch = Request.AgentIds.Select(x => AgentsProvider.ProtectedAgents[x]);

         foreach (var protectedAgent in protectedAgentsForSearch)
         {
            if (protectedAgent.Configuration.SqlSettings.Get().EnableNightlyAttachabilityCheck)
            {
               CreateChildJobIfNeeded(protectedAgent, attachabilitySettings);
            }
         }

         if (!ChildJobs.Any())
         {
            Logger.Debug("There are no suitable protected machines for nightly attachability check");
         }
      }

      /// <summary>
      /// The checks run in order and the first one that matches ends processing for the agent. An
      /// agent passing all of them gets exactly one child job.
      /// </summary>
      private void CreateChildJobIfNeeded(IProtectedAgent agent, AttachabilitySettings attachabilitySettings)
      {
         if (!agent.IsReachable())
         {
            GenerateAgentIsOfflineEvent(agent.Id);
            return;
         }

         // Either flag counts, whether the machine is agentless or has an agent.
         var isWindows2003SystemProtected = agent.MachineFlags.HasFlag(MachineFlags.Agentless_Win2003System) || agent.MachineFlags.HasFlag(MachineFlags.Windows2003System);
         // Agent-side attachability is refused on Windows 2003 machines, so the agent is skipped
         // with a message naming it and the core product.
         if (attachabilitySettings.IsAgentSideAttachabilityEnabled && isWindows2003SystemProtected)
         {
            var reason = SafeFormatter.Format(SqlLocalization.Culture,
                                       SqlLocalization.WrongSQLAttachabilitySettingsOnlyCoreSideSupported,
                                       agent.DisplayName, WhiteLabelingService.WhiteLabelingInfo.CoreProductName);
            GenerateAgentAttachabilitySkippedEvent(agent.Id, reason);
            return;
         }

         var recoveryPoints = RecoveryPointsSelector.GetCompleteRecoveryPointsByProtectionGroups(agent.Id);
         // If no recovery point has any SQL databases in its summary info, the agent returns with
         // no event.
         if (!recoveryPoints.Any(x => x.Value.VolumeImages.Any(vi => vi.GetSummaryInfo().VolumeImageComponents.HasSqlServerDatabases)))
         {
            return;
         }

         // This reads the volume image header. A null component set counts as nothing to check.
         // The agent is skipped when every non-system database on every instance is a
         // report-service or PolyBase database.
         if (recoveryPoints.Values.All(rp =>
                                       rp.VolumeImages.All(vi => vi.Header.VolumeImageComponents == null
                                                                 || vi.Header.VolumeImageComponents.SqlServerComponents == null
                                                                 || !vi.Header.VolumeImageComponents.SqlServerComponents.Instances.Any(
                                                                    i => i.NonSystemDatabases().Any(d => !d.IsReportServiceDatabase() && !d.IsPolyBaseDatabase(i))))))
         {
            GenerateAgentAttachabilitySkippedEvent(agent.Id);
            return;
         }

         // At least one recovery point exists here because the earlier SQL check needs one, so All
         // cannot pass on an empty set.
         if (recoveryPoints.Values.All(IsAttachabilityPerformed))
         {
            GenerateAgentAttachabilityHasPerformedEvent(agent.Id);
            return;
         }

         var childJob = CreateChildJob(agent, attachabilitySettings);
         AddChildJob(childJob);
      }

      private static bool IsAttachabilityPerformed(IRecoveryPoint recoveryPoint)
      {
         var state = recoveryPoint.State;
         // A timed-out check counts as performed, so such a recovery point does not cause a new
         // child job.
         return state.HasFlag(RecoveryPointComponentStates.AttachabilityPerformed) || state.HasFlag(RecoveryPointComponentStates.AttachabilityTimeout);
      }

      private IAgentAttachabilityJob CreateChildJob(IProtectedAgent agent, AttachabilitySettings attachabilitySettings)
      {
         // Each child request names this job as its parent and holds exactly one agent id,
         // together with the shared settings snapshot.
         var agentAttachabilityJobRequest =
            new AgentAttachabilityJobRequest
            {
               ParentBackgroundJob = this,
               AgentIds = new AgentIdsCollection { agent.Id },
               AgentName = agent.DisplayName,
               AttachabilitySettings = attachabilitySettings
            };

         // The builder's result is cast to IAgentAttachabilityJob, so the builder must return that
         // type for this request.
         return (IAgentAttachabilityJob)BackgroundJobInstanceBuilder.CreateJob(agentAttachabilityJobRequest);
      }


      /// <summary>
      /// All four event helpers raise the same AgentAttachabilitySkippedEvent and differ only in
      /// the message they pass with the agent id.
      /// </summary>
      private void GenerateAgentIsOfflineEvent(Guid agentId)
      {
         EventGenerator.GenerateEvent<AgentAttachabilitySkippedEvent, AgentAttachabilitySkippedEventDetailsInfo>(
            new AgentAttachabilitySkippedEventDetailsInfo(agentId, SqlLocalization.AgentIsOffline));
      }

      private void GenerateAgentAttachabilitySkippedEvent(Guid agentId)
      {
         EventGenerator.GenerateEvent<AgentAttachabilitySkippedEvent, AgentAttachabilitySkippedEventDetailsInfo>(
            new AgentAttachabilitySkippedEventDetailsInfo(agentId, SqlLocalization.AgentProtectionGroupsContainSystemDatabasesOnly));
      }

      private void GenerateAgentAttachabilitySkippedEvent(Guid agentId, string reason)
      {
         EventGenerator.GenerateEvent<AgentAttachabilitySkippedEvent, AgentAttachabilitySkippedEventDetailsInfo>(
            new AgentAttachabilitySkippedEventDetailsInfo(agentId, reason));
      }

      private void GenerateAgentAttachabilityHasPerformedEvent(Guid agentId)
      {
         EventGenerator.GenerateEvent<AgentAttachabilitySkippedEvent, AgentAttachabilitySkippedEventDetailsInfo>(
            new AgentAttachabilitySkippedEventDetailsInfo(agentId, SqlLocalization.AttachabilityCheckHasPerformed));
      }

      #endregion

      /// <summary>
      /// This starts false and is only set to true, just before the aggregated child failures are
      /// thrown.
      /// </summary>
      private bool _isKnownChildJobsFailure;
   }
}
