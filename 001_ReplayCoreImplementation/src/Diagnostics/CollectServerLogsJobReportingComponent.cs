/*
 * Reports log-collection jobs by mapping four generic job events (started, finished, cancelled,
 * failed) to log-collection-specific event types and supplying one details object for those
 * events.
 */
using System;
using System.Collections.Generic;

using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.Events.EventDefinitions;
using Replay.Core.Contracts.Events.EventDefinitions.ServerLogs;
using Replay.Core.Implementation.BackgroundJobs.EventsGeneration;

namespace Replay.Core.Implementation.Diagnostics
{
    public class CollectServerLogsJobReportingComponent : BackgroundJobReportingComponent
    {
        public CollectServerLogsJobReportingComponent(IBackgroundJob owner)
            : base(owner, OverriddenEventsMap)
        {
        }

        protected override IEnumerable<EventDetailsInfo> SelectDetailsInfoInternal()
        {
            // Lazy iterator that yields a single new details object on each enumeration.
            yield return new CollectServerLogsEventDetailsInfo();
        }

        /// <summary>
        /// As a static readonly field, it is initialized before any instance constructor runs, so
        /// the base constructor call above never receives null, even though the field is declared
        /// later.
        /// </summary>
        private static readonly Dictionary<BackgroundJobEventType, Type> OverriddenEventsMap =
            new Dictionary<BackgroundJobEventType, Type>
                {
                    { BackgroundJobEventType.Started, typeof(CollectServerLogsStartedEvent) },
                    { BackgroundJobEventType.Finished, typeof(CollectServerLogsFinishedEvent) },
                    { BackgroundJobEventType.Cancelled, typeof(CollectServerLogsCanceledEvent) },
                    { BackgroundJobEventType.JobFailed, typeof(CollectServerLogsFailedEvent) },
                };
    }
}
