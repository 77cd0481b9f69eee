/*
 * Holds the condition checks that decide whether a pending background job may start while another
 * job is running. Each check takes the pending and the running job and returns null when the pair
 * may run together, or a JobsCompatibilityInfo naming the broken rule and a localized message when
 * they may not. Most checks compare what both jobs touch, such as agents, repositories, Exchange
 * DLL versions, Hyper-V hosts, backup locations or disk signatures. Several read live state on
 * each call: protected agents, retention policies, configuration settings and cached agent
 * metadata. Some cast jobs or requests directly instead of testing their type.
 */
using System;
using System.Linq;
using Replay.Common.Contracts.Metadata;
using Replay.Common.Contracts.Metadata.Exchange;
using Replay.Common.Contracts.Virtualization.HyperV.Protection;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.DeferredDelete;
using Replay.Core.Contracts.HyperV;
using Replay.Core.Contracts.HyperV.Agents;
using Replay.Core.Contracts.Logging;
using Replay.Core.Contracts.Exchange;
using Replay.Core.Contracts.Replication.Jobs;
using Replay.Core.Contracts.Rollup;
using Replay.Core.Implementation.Exchange;
using Replay.Core.Implementation.HyperV;
using Replay.Core.Implementation.Logging;
using Replay.Core.Implementation.Replication.Jobs;
using Replay.Core.Implementation.Repositories.Jobs;
using Replay.Core.Implementation.Sql;
using Replay.Core.Implementation.Backup.Jobs;
using Replay.Common.WhiteLabeling.Contracts;
using Replay.ServiceHost.Contracts.Configuration;
using Replay.ServiceHost.Implementation.Services;
using Replay.Core.Implementation.BackgroundJobs.Resources;
using Replay.Core.Implementation.Rollup;
using RollupJobRequest = Replay.Core.Contracts.Rollup.RollupJobRequest;
using Replay.Core.Contracts.O3E;
using Replay.Logging;
using Replay.Core.Contracts.NightlyJobs;
using Replay.Localization.Base.Contracts;

namespace Replay.Core.Implementation.BackgroundJobs
{
    public partial class BackgroundJobsCompatibilityRulesStorage : BaseService, IBackgroundJobsCompatibilityRulesStorage
    {
        /// <summary>
        /// Applies the same-agent rule only when an attachability job found among the two has
        /// agent-side attachability enabled; otherwise the pair is compatible and null is returned.
        /// </summary>
        private JobsCompatibilityInfo WhereJobsWorkWithSameAgentAndAgentSideAttachabilityEnabled(IBackgroundJob pendingJob, IBackgroundJob runningJob)
        {
            var pendingNightlyAttachabilityJob = Find<NightlyAttachabilityJob>(pendingJob, runningJob);
            var pendingRecoveryPointAttachabilityJob = Find<RecoveryPointAttachabilityJob>(pendingJob, runningJob);

            // && binds tighter than ||, so this reads as (recovery-point job found and enabled) or
            // (nightly job found and enabled); either one alone is enough to apply the same-agent
            // rule.
            return pendingRecoveryPointAttachabilityJob != null && pendingRecoveryPointAttachabilityJob.IsAgentSideAttachabilityEnabled || pendingNightlyAttachabilityJob != null && pendingNightlyAttachabilityJob.IsAgentSideAttachabilityEnabled
                ? WhereJobsWorkWithSameAgent(pendingJob, runningJob)
                : null;
        }

        /// <summary>
        /// Two-stage check: a same-agent conflict is returned first; failing that, two parent
        /// attachability jobs conflict unless both have agent-side attachability enabled.
        /// </summary>
        private JobsCompatibilityInfo WhereJobsWorkWithSameAgentOrAgentSideAttachabilityDisabled(IBackgroundJob pendingJob, IBackgroundJob runningJob)
        {
            var jobsCompatibilityInfo = WhereJobsWorkWithSameAgent(pendingJob, runningJob);
            if (jobsCompatibilityInfo != null)
            {
                return jobsCompatibilityInfo;
            }

            // Both jobs must be parent attachability jobs for the second stage; if either one is
            // not, the pair counts as compatible.
            var pendingParentAttachabilityJob = pendingJob as IParentAttachabilityJob;
            var runningParentAttachabilityJob = runningJob as IParentAttachabilityJob;
            if (pendingParentAttachabilityJob == null || runningParentAttachabilityJob == null)
            {
                return null;
            }

            // Example: pending enabled and running enabled returns null here; pending enabled and
            // running disabled (or the reverse) falls through to the conflict below.
            if (pendingParentAttachabilityJob.IsAgentSideAttachabilityEnabled && runningParentAttachabilityJob.IsAgentSideAttachabilityEnabled)
            {
                return null;
            }

            // The message is formatted with the pending job's type, so it tells the user that only
            // one job of that type may run at a time.
            return new JobsCompatibilityInfo
            {
                JobIncompatibleRule = JobIncompatibleRule.IncompatibleWithSameAgentOrAgentSideAttachabilityDisabled,
                CompatibilityErrorLocalizedMessage =
                    SafeFormatter.Format(BackgroundJobsLocalization.Culture,
                        BackgroundJobsLocalization.OnlyOneJobOfThisTypeIsAllowedInSameTimePeriod, pendingJob.JobType.ToLocalizedString(_whiteLabelingService.PlaceholdersReplacements))
            };
        }

        /// <summary>
        /// Blocks a rollup whose retention policy relocates outdated points into a repository the
        /// running job already uses. Agents are checked in order, and the first one that matches
        /// ends the loop with a conflict.
        /// </summary>
        private JobsCompatibilityInfo WhereRollupIncludesRelocateWithSameRepository(IBackgroundJob pendingJob, IBackgroundJob runningJob)
        {
            // The running job's repository ids are materialized once so each agent's Contains
            // check does not enumerate them again.
            var repositoriesIdsOfRunningJob = SelectRepositorysIds(runningJob).ToArray();
            var rollupPendingJob = pendingJob as RollupJob;
            if (rollupPendingJob == null)
                return null;

            foreach (var agentId in SelectAgentsIds(rollupPendingJob))
            {
                // An agent id with no protected agent entry is logged and skipped, so it can never
                // cause a conflict.
                var protectedAgent = _agentsProvider.ProtectedAgents[agentId];
                if (protectedAgent == null)
                {
                    Logger.Warn("Unable to find among protected agent {0}", agentId);
                    continue;
                }

                // With UseDefaultPolicy set, the policy comes from the rollup service's stored
                // configuration; otherwise the agent's own retention policy is used.
                var rollupPolicy = protectedAgent.Configuration.RetentionPolicy.Get().UseDefaultPolicy
                    ? rollupPendingJob.RollupService.ReadConfiguration().Policy
                    : protectedAgent.Configuration.RetentionPolicy.Get().Policy;

                // Relocation counts only when its scope is enabled and a real target repository is
                // set; an empty Guid means no target, so no conflict is possible.
                if (rollupPolicy.RelocateOutdated.RelocationScope.Enabled &&
                    rollupPolicy.RelocateOutdated.TargetRepositoryId != Guid.Empty)
                {
                    var targetRepositoryId = rollupPolicy.RelocateOutdated.TargetRepositoryId;
                    if (repositoriesIdsOfRunningJob.Contains(targetRepositoryId))
                    {
                        // The target repository's display name is read only to build the message;
                        // both the job type and this name are passed to the format string.
                        var targetRepositoryName = rollupPendingJob.RepositoriesProvider.O3ERepositories[targetRepositoryId].RepositoryInfoLight.DisplayName;
                        return new JobsCompatibilityInfo
                        {
                            JobIncompatibleRule = JobIncompatibleRule.IncompatibleWhereRollupIncludesRelocateWithSameRepository,
                            CompatibilityErrorLocalizedMessage = SafeFormatter.Format(BackgroundJobsLocalization.Culture,
                                        BackgroundJobsLocalization.UnablePerformRollupRelocationWhenDependentRepoOnMaintenance,
                                        pendingJob.JobType.ToLocalizedString(_whiteLabelingService.PlaceholdersReplacements), targetRepositoryName)
                        };

                    }
                }
            }

            return null;
        }
        /// <summary>
        /// Both requests are cast to DownloadExchangeDllsJobRequest, so the method presumes both
        /// jobs download DLLs. Only the same Exchange server version conflicts; different versions
        /// may download in parallel.
        /// </summary>
        private JobsCompatibilityInfo WhereTwoDownloadExchangeDllJobsWorkWithSameExchangeDlls(IBackgroundJob pendingJob, IBackgroundJob runningJob)
        {
            if (((DownloadExchangeDllsJobRequest)pendingJob.Request).ExchangeServerVersion == ((DownloadExchangeDllsJobRequest)runningJob.Request).ExchangeServerVersion)
            {
                return new JobsCompatibilityInfo
                {
                    JobIncompatibleRule = JobIncompatibleRule.IncompatibleWhereTwoDownloadExchangeDllJobsWorkWithSameExchangeDlls,
                    CompatibilityErrorLocalizedMessage = BackgroundJobsLocalization.JobsCannotWorkWithSameExchangeDllsConcurrently
                };
            }
            return null;
        }

        /// <summary>
        /// The running job is cast to IAgentMigrationJob. A shared agent blocks the pending job
        /// only until the migration reports its last chain migrated; after that the same agent is
        /// allowed again.
        /// </summary>
        private JobsCompatibilityInfo WhereJobsWorkWithSameAgentDuringAgentMigration(IBackgroundJob pendingJob, IBackgroundJob runningJob)
        {
            if (SelectAgentsIds(pendingJob).Intersect(SelectAgentsIds(runningJob)).Any() && !((IAgentMigrationJob)runningJob).LastChainMigrated)
            {
                return new JobsCompatibilityInfo
                {
                    JobIncompatibleRule = JobIncompatibleRule.IncompatibleWhereJobsWorkWithSameAgentDuringAgentMigration,
                    CompatibilityErrorLocalizedMessage = BackgroundJobsLocalization.JobsCannotWorksWithSameAgentConcurrently
                };
            }

            return null;
        }

        /// <summary>
        /// The nightly deferred delete settings are read fresh from configuration each time, so a
        /// change takes effect on the next check. The reader is disposed before the decision is
        /// made.
        /// </summary>
        private JobsCompatibilityInfo WhereJobWorksWithIndexFileDeleteJob(IBackgroundJob pendingJob, IBackgroundJob runningJob)
        {
            NightlyDeferredDeleteSettings nightlyDeferredDeleteSettings;
            using (IConfigurationReader configurationReader = _configurationService.GetReader())
            {
                nightlyDeferredDeleteSettings = configurationReader.ReadSetting<NightlyDeferredDeleteSettings>(NightlyDeferredDeleteJobConfigurationName);
            }
            // Only while the nightly job is enabled do the jobs conflict, and then only when the
            // same-repository rule finds a conflict; when it is disabled, the pair is always
            // compatible here.
            if (nightlyDeferredDeleteSettings.IsNightlyJobEnabled)
            {
                return WhereJobsWorkWithSameRepository(pendingJob, runningJob);
            }
            return null;
        }

        /// <summary>
        /// Pairs a DLL download with a replication job; both must be present, or null is returned.
        /// </summary>
        private JobsCompatibilityInfo WhereReplicationJobAndDownloadExchangeDllsJobWorkWithSameExchangeDlls(IBackgroundJob pendingJob, IBackgroundJob runningJob)
        {
            var download = Find<DownloadExchangeDllsJob>(pendingJob, runningJob);
            var replicationJob = Find<ReplicationJob>(pendingJob, runningJob);
            if (download == null || replicationJob == null)
            {
                return null;
            }
            // SingleOrDefault returns null when there is no upload child and throws
            // InvalidOperationException when more than one child matches.
            var uploadChildJob = replicationJob.ChildJobs.SingleOrDefault(childJob => childJob is IReplicationUploadExchangeDllsJob);
            if (uploadChildJob == null)
            {
                return null;
            }
            // The download's version is turned into a flag. HasFlag is true when every bit of that
            // flag is set in the upload's versions. Example: if the upload covers two versions and
            // the download targets one of them, the jobs conflict.
            if (((ReplicationUploadExchangeDllsJobRequest)uploadChildJob.Request).ExchangeVersions.HasFlag(ExchangeVersionsHelper.ConvertCommonExchangeServerVersionToFlags(new[] { download.Request.ExchangeServerVersion })))
            {
                return new JobsCompatibilityInfo
                {
                    JobIncompatibleRule = JobIncompatibleRule.IncompatibleWhereReplicationJobAndDownloadExchangeDllsJobWorkWithSameExchangeDlls,
                    CompatibilityErrorLocalizedMessage = BackgroundJobsLocalization.JobsCannotWorkWithSameExchangeDllsConcurrently
                };
            }

            return null;
        }

        /// <summary>
        /// Same logic as the replication check above, applied to remote replication and its own
        /// upload child type.
        /// </summary>
        private JobsCompatibilityInfo WhereRemoteReplicationJobAndDownloadExchangeDllsJobWorkWithSameExchangeDlls(IBackgroundJob pendingJob, IBackgroundJob runningJob)
        {
            var download = Find<DownloadExchangeDllsJob>(pendingJob, runningJob);
            var remoteReplicationJob = Find<RemoteReplicationJob>(pendingJob, runningJob);
            if (download == null || remoteReplicationJob == null)
            {
                return null;
            }
            var uploadChildJob = remoteReplicationJob.ChildJobs.SingleOrDefault(childJob => childJob is IRemoteReplicationUploadExchangeDllsJob);
            if (uploadChildJob == null)
            {
                return null;
            }
            if (((RemoteReplicationUploadExchangeDllsJobRequest)uploadChildJob.Request).ExchangeVersions.HasFlag(ExchangeVersionsHelper.ConvertCommonExchangeServerVersionToFlags(new[] { download.Request.ExchangeServerVersion })))
            {
                return new JobsCompatibilityInfo
                {
                    JobIncompatibleRule = JobIncompatibleRule.IncompatibleWhereRemoteReplicationJobAndDownloadExchangeDllsJobWorkWithSameExchangeDlls,
                    CompatibilityErrorLocalizedMessage = BackgroundJobsLocalization.JobsCannotWorkWithSameExchangeDllsConcurrently
                };
            }

            return null;
        }

        /// <summary>
        /// Both jobs are cast to RemoteReplicationJob. If either one lacks an upload child, the
        /// pair is compatible. The running job is inspected first.
        /// </summary>
        private JobsCompatibilityInfo WhereTwoRemoteReplicationJobsWorkWithSameExchangeDlls(IBackgroundJob pendingJob, IBackgroundJob runningJob)
        {
            var runningUploadChildJob = ((RemoteReplicationJob)runningJob).ChildJobs.SingleOrDefault(childJob => childJob is IRemoteReplicationUploadExchangeDllsJob);
            if (runningUploadChildJob == null)
            {
                return null;
            }
            var pendingUploadChildJob = ((RemoteReplicationJob)pendingJob).ChildJobs.SingleOrDefault(childJob => childJob is IRemoteReplicationUploadExchangeDllsJob);
            if (pendingUploadChildJob == null)
            {
                return null;
            }
            // A bitwise AND of the two version sets is nonzero when at least one Exchange version
            // appears in both. Example: {A, B} and {B, C} share B, so they conflict; {A} and {C}
            // give zero.
            if ((int)(((RemoteReplicationUploadExchangeDllsJobRequest)runningUploadChildJob.Request).ExchangeVersions & ((RemoteReplicationUploadExchangeDllsJobRequest)pendingUploadChildJob.Request).ExchangeVersions) != 0)
            {
                return new JobsCompatibilityInfo
                {
                    JobIncompatibleRule = JobIncompatibleRule.IncompatibleWhereTwoRemoteReplicationJobsWorkWithSameExchangeDlls,
                    CompatibilityErrorLocalizedMessage = BackgroundJobsLocalization.JobsCannotWorkWithSameExchangeDllsConcurrently
                };
            }

            return null;
        }

        /// <summary>
        /// Replication jobs conflict only when they share an agent and target the same remote slave
        /// core; the same agent going to a different slave core is allowed. Both requests are cast
        /// to ReplicationJobRequest.
        /// </summary>
        private JobsCompatibilityInfo WhereJobsWorkWithSameAgentAndSlaveCore(IBackgroundJob pendingJob, IBackgroundJob runningJob)
        {
            if (SelectAgentsIds(pendingJob).Intersect(SelectAgentsIds(runningJob)).Any() &&
                ((ReplicationJobRequest)pendingJob.Request).RemoteSlaveCoreId == ((ReplicationJobRequest)runningJob.Request).RemoteSlaveCoreId)
            {
                return new JobsCompatibilityInfo
                {
                    JobIncompatibleRule = JobIncompatibleRule.IncompatibleWhereJobsWorkWithSameAgentAndSlaveCore,
                    CompatibilityErrorLocalizedMessage = BackgroundJobsLocalization.JobsCannotWorksWithSameAgentConcurrently
                };
            }

            return null;
        }

        /// <summary>
        /// Only two BackupJob instances can conflict; any other pairing returns null.
        /// </summary>
        private JobsCompatibilityInfo WhereTwoBackupJobsCreateArchiveToTheSameLocation(IBackgroundJob pendingJob, IBackgroundJob runningJob)
        {
            var pendingBackupJob = pendingJob as BackupJob;
            if (pendingBackupJob == null)
            {
                return null;
            }
            var runningBackupJob = runningJob as BackupJob;
            if (runningBackupJob == null)
            {
                return null;
            }

            // Locations are compared with ==. The message names the running job's type and its
            // location's RecycleAction.
            if (pendingBackupJob.Request.Location == runningBackupJob.Request.Location)
            {
                return new JobsCompatibilityInfo
                {
                    JobIncompatibleRule = JobIncompatibleRule.IncompatibleWhereTwoBackupJobsCreateArchiveToTheSameLocation,
                    CompatibilityErrorLocalizedMessage = SafeFormatter.Format(BackgroundJobsLocalization.Culture,
                        BackgroundJobsLocalization.TwoBackupJobsCannotCreateArchiveToTheSamePath,
                        runningJob.JobType.ToLocalizedString(_whiteLabelingService.PlaceholdersReplacements), runningBackupJob.Request.Location.RecycleAction.ToLocalizedString())
                };
            }

            return null;
        }

        /// <summary>
        /// Conflict whenever both jobs resolve to an equal Hyper-V server id, whatever kinds of
        /// jobs they are.
        /// </summary>
        private JobsCompatibilityInfo WhereJobsWorkWithSameHyperVHost(IBackgroundJob pendingJob, IBackgroundJob runningJob)
        {
            var pendingServerId = SelectHyperVServerId(pendingJob);
            var runningServerId = SelectHyperVServerId(runningJob);

            if (pendingServerId == runningServerId)
            {
                return new JobsCompatibilityInfo
                {
                    JobIncompatibleRule = JobIncompatibleRule.IncompatibleWhereJobsWorkWithSameHyperVHost,
                    CompatibilityErrorLocalizedMessage = BackgroundJobsLocalization.JobsCannotWorksWithSameHyperVServerConcurrently
                };
            }

            return null;
        }

        /// <summary>
        /// Only a running Hyper-V server deletion matters here. The pending job is blocked if its
        /// agents include the cluster agent that owns the node being deleted. Any other running
        /// request type passes, because the as-cast yields null.
        /// </summary>
        private JobsCompatibilityInfo WhileHyperVClusterNodesAreDeleting(IBackgroundJob pendingJob, IBackgroundJob runningJob)
        {
            var request = runningJob.Request as DeleteHyperVServerJobRequest;
            if (request != null && SelectAgentsIds(pendingJob).Contains(request.ParentClusterAgentId))
            {
                return new JobsCompatibilityInfo
                {
                    JobIncompatibleRule = JobIncompatibleRule.IncompatibleWhileHyperVClusterNodesAreDeleting,
                    CompatibilityErrorLocalizedMessage = BackgroundJobsLocalization.JobCannotWorkWithHyperVClusterWhileProcessingNodes
                };
            }

            return null;
        }

        /// <summary>
        /// Unconditional conflict. The message depends on the runtime types: the same class gives
        /// "only one job of this type", and different classes give "blocked by job phase". Both are
        /// formatted with the running job's type.
        /// </summary>
        private JobsCompatibilityInfo InAnyCase(IBackgroundJob pendingJob, IBackgroundJob runningJob)
        {
            var localizedStringFormat = pendingJob.GetType() == runningJob.GetType()
                ? BackgroundJobsLocalization.OnlyOneJobOfThisTypeIsAllowedInSameTimePeriod
                : BackgroundJobsLocalization.JobBlockedByJobPhase;
            return new JobsCompatibilityInfo
            {
                JobIncompatibleRule = JobIncompatibleRule.IncompatibleInAnyCase,
                CompatibilityErrorLocalizedMessage = SafeFormatter.Format(BackgroundJobsLocalization.Culture, localizedStringFormat, runningJob.JobType.ToLocalizedString(_whiteLabelingService.PlaceholdersReplacements))
            };
        }

        /// <summary>
        /// Unconditional conflict whose message names both job types, pending first and then
        /// running.
        /// </summary>
        private JobsCompatibilityInfo WherePendingJobNeverCanWorkDuringRunningJob(IBackgroundJob pendingJob, IBackgroundJob runningJob)
        {
            var pendingJobType = pendingJob.JobType.ToLocalizedString(_whiteLabelingService.PlaceholdersReplacements);
            var runningJobType = runningJob.JobType.ToLocalizedString(_whiteLabelingService.PlaceholdersReplacements);
            return new JobsCompatibilityInfo
            {
                JobIncompatibleRule = JobIncompatibleRule.IncompatibleWherePendingJobNeverCanWorkDuringRunningJob,
                CompatibilityErrorLocalizedMessage = SafeFormatter.Format(BackgroundJobsLocalization.Culture, BackgroundJobsLocalization.PendingJobNeverCanWorkDuringRunningJob, pendingJobType, runningJobType)
            };
        }

        /// <summary>
        /// Applies only to Hyper-V VM agents on the same parent host, and only when both agents are
        /// below major version 7. They conflict when they share a disk signature.
        /// </summary>
        private JobsCompatibilityInfo WhereHyperVRollbackRunningForAgentWithTheSameDiskId(IBackgroundJob pendingJob,
            IBackgroundJob runningJob)
        {
            // Only the first agent id of each request is used; First throws on an empty list.
            // TryGetValue leaves the agent null when it is unknown, which the next check treats as
            // compatible.
            _agentsProvider.HyperVVirtualMachineAgents.TryGetValue(runningJob.Request.AgentIds.First(), out IHyperVVirtualMachineAgent runningAgent);
            _agentsProvider.HyperVVirtualMachineAgents.TryGetValue(pendingJob.Request.AgentIds.First(), out IHyperVVirtualMachineAgent pendingAgent);

            if (runningAgent == null || pendingAgent == null ||
                runningAgent.ParentAgentId != pendingAgent.ParentAgentId)
            {
                return null;
            }

            // If either agent reports a major version of 7 or higher, the disk check is skipped
            // entirely and the pair is compatible.
            if (runningAgent.LastKnownVersion.Major >= 7 || pendingAgent.LastKnownVersion.Major >= 7)
            {
                return null;
            }

            // Every volume in the cached metadata is cast to HyperVDeviceAsVolume; a volume of
            // another type would make the cast throw during enumeration.
            var runningAgentDiskIds = ((CommonSummaryMetadata)runningAgent.GetCachedMetadata(false))
                .Volumes
                .Cast<HyperVDeviceAsVolume>()
                .Select(volume => volume.DiskSignature);

            var pendingAgentDiskIds = ((CommonSummaryMetadata)pendingAgent.GetCachedMetadata(false))
                .Volumes
                .Cast<HyperVDeviceAsVolume>()
                .Select(volume => volume.DiskSignature);

            // Both sequences are lazy, so the running list is re-enumerated for each pending
            // signature. Example: running disks {A, B} and pending {B} conflict; pending {C} does
            // not.
            if (pendingAgentDiskIds.Any(x => runningAgentDiskIds.Contains(x)))
            {
                return new JobsCompatibilityInfo
                {
                    JobIncompatibleRule = JobIncompatibleRule.IncompatibleWhereHyperVRollbackRunningForAgentWithTheSameDiskId,
                    CompatibilityErrorLocalizedMessage = SafeFormatter.Format(BackgroundJobsLocalization.Culture, BackgroundJobsLocalization.HyperVRollbackCannotWorkForAgentsWithTheSameDiskId,
                        pendingAgent.DisplayName, runningAgent.DisplayName)
                };
            }

            return null;
        }
    }
}
