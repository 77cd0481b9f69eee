/*
 * Builds each pushed request into a job through the instance builder and hands it to the
 * organizer, which tracks active and running jobs. Every start attempt goes through
 * StartPendingJobs, which re-scans all waiting jobs under one lock. That scan runs on a push,
 * after any job ends, and when State is set back to Running. A job therefore waits only until some
 * later event frees its slot or its conflict. Initialize must run first: it creates the history
 * writers and the timer that drops old completed jobs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Replay.Common.WhiteLabeling.Contracts;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.Events;
using Replay.Core.Contracts.Repositories;
using Replay.Core.Implementation.BackgroundJobs.EventsGeneration;
using Replay.Logging;
using Replay.Reporting.Contracts;
using Replay.ServiceHost.Contracts.Configuration;
using Replay.ServiceHost.Implementation.Services;

namespace Replay.Core.Implementation.BackgroundJobs
{
    /// <summary>
    /// Queues background jobs and starts each one when its type has a free slot and no running job
    /// is incompatible with it. A job that must wait is marked blocked by the job it waits for.
    /// Finished jobs are written to the job history and announced to the job event generator.
    /// </summary>
    public class BackgroundJobService : ConfigurableService<BackgroundJobServiceConfiguration>, IBackgroundJobService
    {
        /// <summary>
        /// Name of the configuration section this service's settings are read from, passed to the
        /// base class.
        /// </summary>
        public const string ServiceConfigurationName = "BackgroundJobService";

        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

        private readonly IBackgroundJobInfoWritersFactory _jobsInfoWritersFactory;
        private readonly IBackgroundJobEventGenerator _backgroundJobEventGenerator;
        private readonly IBackgroundJobsOrganizer _jobsOrganizer;
        private readonly IBackgroundJobInstanceBuilder _jobInstanceBuilder;
        private readonly IBackgroundJobsCompatibilityRulesStorage _jobsCompatibilityRulesStorage;
        private readonly IEventGenerator _eventGenerator;
        private readonly IBackgroundJobRepositoriesRetriever _backgroundJobRepositoriesRetriever;
        private readonly IRepositoriesProvider _repositoriesProvider;
        private readonly IBackgroundJobInfoRetriever _jobInfoRetriever;
        private readonly IWhiteLabelingService _whiteLabelingService;
        /// <summary>
        /// Held for a whole scan so that a push and an ending job, on different threads, cannot
        /// both count the same free slot or both start the same waiting job.
        /// </summary>
        private readonly object _startSync = new object();
        /// <summary>
        /// Null until Initialize runs; OnJobEnded then writes no history for jobs that end before
        /// it.
        /// </summary>
        private IBackgroundJobInfoWriter[] _jobInfoWriters;
        /// <summary>
        /// Created in Initialize and disposed with the service; it fires first after one interval,
        /// not at start-up.
        /// </summary>
        private Timer _cleanupTimer;
        private BackgroundJosProcessingState _state = BackgroundJosProcessingState.Running;

        public BackgroundJobService(IBackgroundJobInfoWritersFactory jobsInfoWritersFactory, IBackgroundJobEventGenerator backgroundJobEventGenerator, IBackgroundJobsOrganizer jobsOrganizer,
            IBackgroundJobInstanceBuilder jobInstanceBuilder, IBackgroundJobsCompatibilityRulesStorage jobsCompatibilityRulesStorage,
            IConfigurationService configurationService, IEventGenerator eventGenerator,
            IBackgroundJobRepositoriesRetriever backgroundJobRepositoriesRetriever, IRepositoriesProvider repositoriesProvider,
            IBackgroundJobInfoRetriever jobInfoRetriever, IWhiteLabelingService whiteLabelingService)
            : base(configurationService, ServiceConfigurationName)
        {
            _jobsInfoWritersFactory = jobsInfoWritersFactory;
            _backgroundJobEventGenerator = backgroundJobEventGenerator;
            _jobsOrganizer = jobsOrganizer;
            _jobInstanceBuilder = jobInstanceBuilder;
            _jobsCompatibilityRulesStorage = jobsCompatibilityRulesStorage;
            _eventGenerator = eventGenerator;
            _backgroundJobRepositoriesRetriever = backgroundJobRepositoriesRetriever;
            _repositoriesProvider = repositoriesProvider;
            _jobInfoRetriever = jobInfoRetriever;
            _whiteLabelingService = whiteLabelingService;
        }

        public IBackgroundJobsProvider BackgroundJobsProvider
        {
            get { return _jobsOrganizer; }
        }

        public IBackgroundJobInfoRetriever JobInfoRetriever
        {
            get { return _jobInfoRetriever; }
        }

        /// <summary>
        /// While WaitForJobsFinish, queued jobs are not started; setting Running starts them again.
        /// </summary>
        public BackgroundJosProcessingState State
        {
            get { return _state; }
            // Only scanning is affected: jobs already running go on, and jobs pushed while paused
            // are still queued. LaunchInstallerJob uses this to hold new work while it waits for
            // running jobs to finish.
            set
            {
                _state = value;
                _logger.Info("Background jobs processing state is {0}", value);
                if (value == BackgroundJosProcessingState.Running)
                {
                    StartPendingJobs();
                }
            }
        }

        public override void Initialize()
        {
            base.Initialize();
            _jobInfoWriters = _jobsInfoWritersFactory.CreateWriters();
            // A zero or negative setting falls back to five minutes; for example, an interval of
            // zero still cleans up every five minutes.
            var interval = CurrentConfiguration.CompletedJobsCleanupInterval;
            if (interval <= TimeSpan.Zero)
            {
                interval = TimeSpan.FromMinutes(5);
            }
            // The callback runs on a thread-pool thread, so RemoveOldCompletedJobs catches
            // everything itself.
            _cleanupTimer = new Timer(_ => RemoveOldCompletedJobs(), null, interval, interval);
        }

        /// <summary>
        /// Builds the job of the request, queues it and starts it at once when it can run.
        /// </summary>
        public virtual IBackgroundJob PushJobToStart(BackgroundJobRequest backgroundJobRequest)
        {
            if (backgroundJobRequest == null)
            {
                throw new ArgumentNullException("backgroundJobRequest");
            }
            // The builder picks the job class that serves the request's type.
            var job = _jobInstanceBuilder.CreateJob(backgroundJobRequest);
            _logger.Debug("Queuing {0}", job.JobLoggingName);
            // After the organizer's own Ended handler, so that an ended job no longer counts as running when the
            // waiting jobs are started again.
            _jobsOrganizer.Add(job);
            job.Ended += OnJobEnded;
            // The job is returned even when it cannot start yet; it stays queued, marked blocked,
            // until a later scan starts it.
            StartPendingJobs();
            return job;
        }

        /// <summary>
        /// Starts a job that passed the checks; a job that was canceled while it waited is left.
        /// </summary>
        protected virtual void PushToStart(IBackgroundJob job)
        {
            // Checked again here because a waiting job may have been canceled or started between
            // the scan's check and this call.
            if (job.IsDone || job.HasStarted)
            {
                return;
            }
            _logger.Debug("Starting {0}", job.JobLoggingName);
            job.StartJob();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (_cleanupTimer != null)
                {
                    _cleanupTimer.Dispose();
                    _cleanupTimer = null;
                }
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Goes through the waiting jobs oldest first and starts those that may run now.
        /// </summary>
        protected void StartPendingJobs()
        {
            // Tested before taking the lock, so a paused service returns at once without scanning.
            if (State != BackgroundJosProcessingState.Running)
            {
                return;
            }
            lock (_startSync)
            {
                // Read once, so every job in one scan is judged by the same limits even if the
                // configuration changes meanwhile.
                var configuration = CurrentConfiguration;
                foreach (var job in GetPendingJobs())
                {
                    if (job.IsDone || job.HasStarted)
                    {
                        continue;
                    }
                    if (!CanStart(job, configuration))
                    {
                        continue;
                    }
                    // A job whose start throws is logged and skipped; the remaining waiting jobs
                    // are still considered in this scan.
                    try
                    {
                        PushToStart(job);
                    }
                    catch (Exception e)
                    {
                        _logger.ErrorException(e, "Failed to start {0}", job.JobLoggingName);
                    }
                }
            }
        }

        private IEnumerable<IBackgroundJob> GetPendingJobs()
        {
            // Oldest first matters: when one slot frees, the earliest queued job that can run
            // takes it.
            var organizer = _jobsOrganizer as BackgroundJobsOrganizer;
            if (organizer != null)
            {
                return organizer.PendingJobs;
            }
            var running = new HashSet<Guid>(_jobsOrganizer.RunningJobs.Select(j => j.Id));
            // Without the concrete organizer, waiting jobs are the active ones that are not
            // running, ordered by creation time.
            return _jobsOrganizer.ActiveJobs.Where(j => !running.Contains(j.Id)).OrderBy(j => j.CreationTime).ToList();
        }

        /// <summary>
        /// A job may start when fewer jobs of its type run than its limit allows and no running job
        /// is incompatible with it. Otherwise it is marked blocked by the job it waits for.
        /// </summary>
        private bool CanStart(IBackgroundJob job, BackgroundJobServiceConfiguration configuration)
        {
            // The job itself and jobs already done are left out, so neither counts against the
            // limit or as a conflict.
            var runningJobs = _jobsOrganizer.RunningJobs.Where(j => j.Id != job.Id && !j.IsDone).ToList();

            var limit = GetMaxConcurrentJobs(job.JobType, configuration);
            var sameType = runningJobs.Where(j => j.JobType == job.JobType).ToList();
            // A limit of zero means no limit. For example, with a limit of 2 and two jobs of that
            // type running, a third is marked blocked by the first of them with the text "Waiting:
            // 2 jobs of this type are already running".
            if (limit > 0 && sameType.Count >= limit)
            {
                job.SetBlocked(sameType.First(), string.Format("Waiting: {0} jobs of this type are already running", sameType.Count));
                return false;
            }

            // The type limit is checked first, so a job both over its limit and incompatible is
            // reported as waiting for a slot. Otherwise the first running job with a non-null
            // compatibility entry blocks it, and that entry's text is the reason.
            foreach (var runningJob in runningJobs)
            {
                var compatibilityInfo = _jobsCompatibilityRulesStorage.SelectJobsCompatibilityInfo(job, runningJob);
                if (compatibilityInfo != null)
                {
                    job.SetBlocked(runningJob, compatibilityInfo.ToString());
                    return false;
                }
            }
            return true;
        }

        private static uint GetMaxConcurrentJobs(BackgroundJobType jobType, BackgroundJobServiceConfiguration configuration)
        {
            if (configuration == null)
            {
                // Without a configuration every type is unlimited.
                return 0;
            }
            var settings = configuration.BackgroundJobSettings.FirstOrDefault(s => s.JobType == jobType);
            // A per-type entry overrides the default even when its limit is zero, which makes that
            // type unlimited.
            return settings != null ? settings.MaxConcurrentJobs : configuration.DefaultMaxConcurrentJobs;
        }

        private void OnJobEnded(object sender, BackgroundJobEventArgs args)
        {
            var job = (IBackgroundJob)sender;
            _logger.Debug("{0} ended with status {1}", job.JobLoggingName, args.Info.Status);
            // Each writer is tried on its own, so one failing writer loses only its own record and
            // does not stop the others or the completion event.
            foreach (var writer in _jobInfoWriters ?? new IBackgroundJobInfoWriter[0])
            {
                try
                {
                    // The job's info as its own Ended handlers left it (end time, final phase and rate); args.Info was
                    // taken before them.
                    writer.Write(job.SelectInfo());
                }
                catch (Exception e)
                {
                    _logger.ErrorException(e, "Failed to record the end of {0}", job.JobLoggingName);
                }
            }
            try
            {
                // A failure here is logged, so it cannot keep the following scan from running.
                _backgroundJobEventGenerator.OnJobCompleted(job, args);
            }
            catch (Exception e)
            {
                _logger.ErrorException(e, "A job completion handler failed for {0}", job.JobLoggingName);
            }
            // The ended job no longer holds a slot or a conflict, so jobs it blocked are checked
            // again; a job still blocked is marked again by whatever now blocks it.
            StartPendingJobs();
        }

        private void RemoveOldCompletedJobs()
        {
            try
            {
                var lifetime = CurrentConfiguration.CompletedJobsLifetime;
                // For example, with a lifetime of one day, each tick removes the completed jobs
                // the organizer counts as older than one day before that tick.
                _jobsOrganizer.RemoveCompletedOlderThen(DateTime.UtcNow - lifetime);
            }
            catch (Exception e)
            {
                // Caught so that an error on the timer thread is only logged and later ticks still
                // run.
                _logger.ErrorException(e, "Failed to remove old completed jobs");
            }
        }
    }
}
