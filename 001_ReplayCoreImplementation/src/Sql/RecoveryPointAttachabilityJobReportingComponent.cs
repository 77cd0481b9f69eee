/*
 * Supplies the events raised for a recovery point attachability job, mapping each lifecycle event
 * type to its recovery point counterpart and attaching the point's name to each event.
 */
using System.Collections.Generic;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.Events.EventDefinitions;
using Replay.Core.Contracts.Events.EventDefinitions.Attachability.RecoveryPoint;
using Replay.Core.Implementation.BackgroundJobs.EventsGeneration;

namespace Replay.Core.Implementation.Sql
{
    public class RecoveryPointAttachabilityJobReportingComponent : BackgroundJobReportingComponent
    {
        /// <summary>
        /// Every instance uses this one fixed map; unlike the nightly component, there is no
        /// variant.
        /// </summary>
        private static readonly Dictionary<BackgroundJobEventType, System.Type> OverriddenEventsMap =
            new Dictionary<BackgroundJobEventType, System.Type>
            {
                { BackgroundJobEventType.Started, typeof(RecoveryPointAttachabilityStartedEvent) },
                { BackgroundJobEventType.Finished, typeof(RecoveryPointAttachabilityFinishedEvent) },
                { BackgroundJobEventType.Canceled, typeof(RecoveryPointAttachabilityCanceledEvent) },
                { BackgroundJobEventType.Failed, typeof(RecoveryPointAttachabilityFailedEvent) }
            };

        private readonly string _recoveryPointName;

        public RecoveryPointAttachabilityJobReportingComponent(IBackgroundJob owner, string recoveryPointName) : base(owner, OverriddenEventsMap)
        {
            _recoveryPointName = recoveryPointName;
        }

        protected override IEnumerable<EventDetailsInfo> SelectDetailsInfoInternal()
        {
            // Each event receives the name given at construction, so it shows the point as named
            // when the component was created.
            yield return new RecoveryPointAttachabilityEventDetailsInfo(_recoveryPointName);
        }
    }
}
