/*
 * Builds a persist-core-state job request from one schedule entry and the service-wide
 * configuration, then hands it to the background job service. It skips the push when the entry's
 * data kind is None, or when a job of the same type and data kind is already among the organizer's
 * active jobs. Any failure along the way is reported as an event, logged and rethrown. The three
 * dependency properties must be assigned before Execute runs.
 */
namespace Replay.Core.Implementation.PersistCoreState.Scheduling
{
    using System;
    using System.Diagnostics.CodeAnalysis;
    using System.Linq;
    using Contracts.BackgroundJobs;
    using Contracts.Events;
    using Contracts.Events.EventDefinitions.PersistCoreState;
    using Contracts.PersistCoreState;
    using Contracts.Utilities;
    using Replay.Logging;
    using Replay.Core.Implementation.Scheduling;
    using IBackgroundJobsOrganizer = BackgroundJobs.IBackgroundJobsOrganizer;

    /// <summary>
    /// Each instance keeps one schedule entry and the service configuration it was created with,
    /// and builds a fresh request from them on every Execute.
    /// </summary>
    public class ScheduledPersistCoreStateCommand : ICommand
    {
        private static readonly ILogger Logger = LoggerFactory.Instance.GetCurrentClassLogger();
        private readonly PersistCoreStateServiceConfiguration _scheduledPersistCoreStateServiceConfiguration;
        private readonly ScheduledPersistCoreStateConfiguration _scheduledPersistCoreStateServiceScheduleConfiguration;

        public ScheduledPersistCoreStateCommand(PersistCoreStateServiceConfiguration scheduledPersistCoreStateServiceConfiguration,
                                                ScheduledPersistCoreStateConfiguration scheduleConfigurationEntry)
        {
            _scheduledPersistCoreStateServiceConfiguration = scheduledPersistCoreStateServiceConfiguration;
            _scheduledPersistCoreStateServiceScheduleConfiguration = scheduleConfigurationEntry;
        }

        /// <summary>
        /// Assigned from outside after construction; Execute uses all three properties, so they
        /// need to be set before it is called.
        /// </summary>
        [ExternalDependency]
        public IBackgroundJobService BackgroundJobService { get; set; }

        [ExternalDependency]
        public IBackgroundJobsOrganizer BackgroundJobsOrganizer { get; set; }

        [ExternalDependency]
        public IEventGenerator EventGenerator { get; set; }

        [SuppressMessage("Microsoft.Naming",
            "CA2204:Literals should be spelled correctly",
            MessageId = "PersistCoreStateDataKinds",
            Justification = "It's ok")]
        public void Execute()
        {
            try
            {
                var request = CreatePersistCoreStateJobRequest();
                // A None data kind means there is nothing to collect, so the run ends without
                // pushing a job or raising an event.
                if (request.PersistCoreStateDataKind == PersistCoreStateDataKinds.None)
                {
                    Logger.Trace("Skipping collection of core state since PersistCoreStateDataKinds = {0}", request.PersistCoreStateDataKind);
                    return;
                }
                // Only a job of the same data kind blocks a new one, so jobs of different kinds
                // are not held back; the cast expects every active PersistCoreState job to carry a
                // PersistCoreStateJobRequest.
                if (BackgroundJobsOrganizer.ActiveJobs.Any(job => job.JobType == BackgroundJobType.PersistCoreState &&
                                                                  ((PersistCoreStateJobRequest)job.Request).PersistCoreStateDataKind == request.PersistCoreStateDataKind))
                {
                    Logger.Info("Persist Core state job with the same data kind ({0}) is already running or pending, probably it has hung; skipping start of a new job.", request.PersistCoreStateDataKind);
                    return;
                }
                BackgroundJobService.PushJobToStart(request);
            }
            catch (Exception ex)
            {
                // Exceptions from building the request, checking active jobs or pushing the job
                // all end up here; the event carries the error and its message, and the rethrow
                // passes the failure on to the caller of Execute.
                EventGenerator.GenerateEvent<ScheduledPersistCoreStateStartFailedEvent, ScheduledPersistCoreStateStartFailedEventDetailsInfo>(new ScheduledPersistCoreStateStartFailedEventDetailsInfo
                {
                    ErrorDetails = new WCFClientBase.ServerError(ex),
                    Reason = ex.Message
                });
                Logger.ErrorException(ex, "Unable to start persist core state job.");
                throw;
            }
        }

        /// <summary>
        /// The data kind comes from the schedule entry and the retention interval from the service
        /// configuration, which is why the command holds both objects.
        /// </summary>
        private PersistCoreStateJobRequest CreatePersistCoreStateJobRequest()
        {
            return new PersistCoreStateJobRequest
            {
                PersistCoreStateDataKind = _scheduledPersistCoreStateServiceScheduleConfiguration.PersistCoreStateDataKinds,
                RetentionInterval = _scheduledPersistCoreStateServiceConfiguration.RetentionInterval
            };
        }
    }
}
