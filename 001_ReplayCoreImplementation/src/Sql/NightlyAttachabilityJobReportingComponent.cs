/*
 * Supplies the events raised for a nightly attachability job, replacing the generic started,
 * finished, canceled and failed events with nightly-specific types. When the owner is known to
 * have failed only because of child jobs, the failure event is swapped for a finished-with-errors
 * event.
 */
using System.Collections.Generic;
using System.Linq;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.Events.EventDefinitions;
using Replay.Core.Contracts.Events.EventDefinitions.Attachability.Nightly;
using Replay.Core.Implementation.BackgroundJobs.EventsGeneration;

namespace Replay.Core.Implementation.Sql
{
    public class NightlyAttachabilityJobReportingComponent : BackgroundJobReportingComponent
    {
        /// <summary>
        /// Shared by all instances and never modified; the variant is built as a separate copy.
        /// </summary>
        private static readonly Dictionary<BackgroundJobEventType, System.Type> OverriddenEventsMap =
            new Dictionary<BackgroundJobEventType, System.Type>
            {
                { BackgroundJobEventType.Started, typeof(Replay.Core.Contracts.Events.EventDefinitions.Attachability.Nightly.NightlyAttachabilityStartedEvent) },
                { BackgroundJobEventType.Finished, typeof(Replay.Core.Contracts.Events.EventDefinitions.Attachability.Nightly.NightlyAttachabilityFinishedEvent) },
                { BackgroundJobEventType.Canceled, typeof(Replay.Core.Contracts.Events.EventDefinitions.Attachability.Nightly.NightlyAttachabilityCanceledEvent) },
                { BackgroundJobEventType.Failed, typeof(Replay.Core.Contracts.Events.EventDefinitions.Attachability.Nightly.NightlyAttachabilityFailedEvent) },
            };

        public NightlyAttachabilityJobReportingComponent(IBackgroundJob owner, bool isKnownChildJobsFailure) : base(owner, SelectOverriddenEventsMap(isKnownChildJobsFailure))
        {
        }

        protected override IEnumerable<EventDetailsInfo> SelectDetailsInfoInternal()
        {
            // Every event gets one details object built with no arguments, so it carries no
            // job-specific data.
            yield return new NightlyAttachabilityJobEventDetailsInfo();
        }

        private static Dictionary<BackgroundJobEventType, System.Type> SelectOverriddenEventsMap(bool isKnownChildJobsFailure)
        {
            if (isKnownChildJobsFailure)
            {
                // Builds a new dictionary, so Failed maps to the finished-with-errors type while
                // Started, Finished and Canceled keep their nightly types.
                return OverriddenEventsMap.ToDictionary(i => i.Key, i => i.Key == BackgroundJobEventType.Failed ? typeof(Replay.Core.Contracts.Events.EventDefinitions.Attachability.Nightly.NightlyAttachabilityFinishedWithErrorsEvent) : i.Value);
            }

            return OverriddenEventsMap;
        }
    }
}
