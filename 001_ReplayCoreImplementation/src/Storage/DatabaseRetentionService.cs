/*
 * Hooks retention into the nightly cycle: Initialize subscribes to the nightly jobs' completion
 * and Dispose unsubscribes. Each completion computes one cutoff from the configured period and
 * hands it, with this Core's id, to the three stores in turn. Each store's call goes through a
 * helper that catches connection failures, so one unreachable store does not keep the others from
 * being pruned.
 */
using System;
using Replay.Common.Contracts.ApplicationId;
using Replay.Core.Contracts.NightlyJobs;
using Replay.Core.Contracts.Storage;
using Replay.Core.Implementation.Events;
using Replay.Core.Implementation.PersistCoreState;
using Replay.Core.Implementation.Reporting;
using Replay.Logging;
using Replay.ServiceHost.Implementation.Services;

namespace Replay.Core.Implementation.Storage
{
    /// <summary>
    /// Keeps the database within its retention period (DatabaseStorageConfiguration.RetentionPeriod): when the nightly
    /// jobs have run, this Core's events, finished jobs and saved Core states older than the period are removed.
    /// </summary>
    public class DatabaseRetentionService : BaseService
    {
        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

        private readonly INightlyJobsService _nightlyJobsService;
        private readonly IDatabaseStorageService _databaseStorageService;
        private readonly IApplicationIdService _applicationIdService;
        /// <summary>
        /// The events, reports and Core-state storage services are assigned straight to these
        /// fields, so each serves here as the repository of its own record type.
        /// </summary>
        private readonly IDatabaseStorageRepository<EventRecord> _events;
        private readonly IDatabaseStorageRepository<JobInfoRecord> _jobs;
        private readonly IDatabaseStorageRepository<CoreStateInfoRecord> _states;

        public DatabaseRetentionService(INightlyJobsService nightlyJobsService, IDatabaseStorageService databaseStorageService,
            IApplicationIdService applicationIdService, IEventsStorageService eventsStorageService,
            IReportsStorageService reportsStorageService, ICoreStateStorageService coreStateStorageService)
        {
            _nightlyJobsService = nightlyJobsService;
            _databaseStorageService = databaseStorageService;
            _applicationIdService = applicationIdService;
            _events = eventsStorageService;
            _jobs = reportsStorageService;
            _states = coreStateStorageService;
        }

        public override void Initialize()
        {
            base.Initialize();
            // Subscribing only after base initialization means no deletion runs on its own until
            // Initialize is called, though DeleteExpiredRecords can still be called directly.
            _nightlyJobsService.NightlyJobsCompleted += OnNightlyJobsCompleted;
        }

        /// <summary>
        /// Removes what is older than the retention period; a store that can't be reached is logged and left for the next night.
        /// </summary>
        public void DeleteExpiredRecords()
        {
            // The cutoff is measured from the current UTC time; with a 30-day period, anything
            // stamped more than 30 days before this moment is selected.
            var olderThan = DateTime.UtcNow - _databaseStorageService.ReadConfiguration().RetentionPeriod;
            // The same id goes to every store, so the deletion is scoped to this Core's records.
            var coreId = _applicationIdService.CoreId;
            // The stores are pruned in the order events, jobs, states. Only connection failures
            // are caught below, so any other exception stops here and skips the remaining stores.
            DeleteOlderThan(_events, olderThan, coreId);
            DeleteOlderThan(_jobs, olderThan, coreId);
            DeleteOlderThan(_states, olderThan, coreId);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Unsubscribing drops the nightly service's reference to this handler, so no
                // deletion runs after disposal.
                _nightlyJobsService.NightlyJobsCompleted -= OnNightlyJobsCompleted;
            }
            base.Dispose(disposing);
        }

        private void OnNightlyJobsCompleted(object sender, EventArgs e)
        {
            // Runs synchronously on the thread that raises the nightly completion event.
            DeleteExpiredRecords();
        }

        private static void DeleteOlderThan<T>(IDatabaseStorageRepository<T> store, DateTime olderThan, Guid coreId)
        {
            try
            {
                // The cutoff passed here is in UTC, as the repository's parameter name requires.
                store.DeleteOlderThan(olderThan, coreId);
            }
            catch (StorageConnectionException e)
            {
                // typeof(T).Name names the record type in the log, such as EventRecord.
                _logger.WarnException(e, "Records of {0} older than {1} could not be removed", typeof(T).Name, olderThan);
            }
        }
    }
}
