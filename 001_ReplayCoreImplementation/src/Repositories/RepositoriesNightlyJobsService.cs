/*
 * Registers a deferred-delete job with the nightly jobs service during initialization. When that
 * job runs, one NightlyDeferredDeleteJobRequest is pushed to the background job service for each
 * DVM repository not in error, and the new job ids are returned. Its settings live under a single
 * configuration entry and are read or written only for the global scope, where the agent id is
 * Guid.Empty.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

using Replay.Core.Contracts;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.DeferredDelete;
using Replay.Core.Contracts.NightlyJobs;
using Replay.Core.Contracts.Repositories;
using Replay.Core.Implementation.BackgroundJobs;
using Replay.ServiceHost.Contracts.Configuration;
using Replay.ServiceHost.Contracts.Services;
using Replay.ServiceHost.Implementation.Configuration;
using Replay.ServiceHost.Implementation.Services;

namespace Replay.Core.Implementation.Repositories
{
    public class RepositoriesNightlyJobsService : BaseService
    {
        private const string NightlyDeferredDeleteConfigurationName = "NightlyDeferredDelete";

        private readonly IConfigurationService _configurationService;
        private readonly INightlyJobsService _nightlyJobsService;
        private readonly IRepositoriesStorage _repositoriesStorage;
        private readonly IBackgroundJobService _backgroundJobService;

        public RepositoriesNightlyJobsService(IConfigurationService configurationService, INightlyJobsService nightlyJobsService,
            IRepositoriesStorage repositoriesStorage, IBackgroundJobService backgroundJobService)
        {
            _configurationService = configurationService;
            _nightlyJobsService = nightlyJobsService;
            _repositoriesStorage = repositoriesStorage;
            _backgroundJobService = backgroundJobService;
        }

        public override void Initialize()
        {
            base.Initialize();

            // The descriptor marks the job as not editable, not startable at any time but
            // startable after its scheduled time, and supplies a selector that yields no Guids for
            // any job id.
            _nightlyJobsService.RegisterNightlyJob(
                new NightlyJobDescriptor(
                    StartDeferredDeleteAsNightlyJob,
                    nightlyJobId => Enumerable.Empty<Guid>(),
                    DeferredDeleteNightlyJobSettingsGetter,
                    DeferredDeleteNightlyJobSettingsSetter,
                    NightlyJobPriority.DeferredDeleteNightlyJob,
                    new[] { NightlyJobId.DeferredDelete },
                    editable: false,
                    canBeStartedAnyTime: false,
                    canBeStartedAfterTime: true));
        }

        private IEnumerable<Guid> StartDeferredDeleteAsNightlyJob(CancellationToken cancellationToken, Guid nightlyJobTransactionId,
            ICollection<Guid> agents)
        {
            var backgroundJobIds = new List<Guid>();

            // Except against DvmErrorRepositories drops only the error entries; each remaining
            // entry's key becomes the RepositoryId of its request.
            var dvmRepositories = _repositoriesStorage.DvmRepositories
                .Except(_repositoriesStorage.DvmErrorRepositories);

            foreach (var repository in dvmRepositories)
            {
                // The settings are read through the global getter once per repository, so every
                // request carries the MaxJobDurationTime stored in configuration at that moment.
                var request = new NightlyDeferredDeleteJobRequest
                {
                    RepositoryId = repository.Key,
                    MaxJobDurationTime =
                        ((NightlyDeferredDeleteSettings)DeferredDeleteNightlyJobSettingsGetter(NightlyJobId.DeferredDelete, Guid.Empty)).MaxJobDurationTime
                };
                // Each pushed job contributes its Id to the returned list; with no eligible
                // repositories the list comes back empty.
                var job = _backgroundJobService.PushJobToStart(request);
                backgroundJobIds.Add(job.Id);
            }

            return backgroundJobIds;
        }

        /// <summary>
        /// Only the global scope is supported: any non-empty agent id throws
        /// InvalidOperationException instead of returning per-agent settings.
        /// </summary>
        private NightlySettings DeferredDeleteNightlyJobSettingsGetter(NightlyJobId nightlyJobId, Guid agentId)
        {
            if (agentId == Guid.Empty)
            {
                return _configurationService.ReadSingleSetting<NightlyDeferredDeleteSettings>(NightlyDeferredDeleteConfigurationName);
            }
            throw new InvalidOperationException();
        }

        /// <summary>
        /// Mirrors the getter: the settings are cast to NightlyDeferredDeleteSettings and written
        /// under the same configuration name, and any non-empty agent id throws. A settings object
        /// of another NightlySettings type fails the cast with InvalidCastException.
        /// </summary>
        private void DeferredDeleteNightlyJobSettingsSetter(NightlyJobId nightlyJobId, Guid agentId, NightlySettings settings)
        {
            if (agentId == Guid.Empty)
            {
                _configurationService.WriteSingleSetting(NightlyDeferredDeleteConfigurationName,
                    (NightlyDeferredDeleteSettings)settings);
                return;
            }

            throw new InvalidOperationException();
        }
    }
}
