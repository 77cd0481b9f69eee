using System.Collections.Generic;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.BootCdBuilder;
using Replay.Core.Contracts.BootCdBuilder.Jobs;
using Replay.Core.Contracts.Events.EventDefinitions;
using Replay.Core.Contracts.Events.EventDefinitions.BootCd;
using Replay.Core.Implementation.BackgroundJobs.EventsGeneration;

namespace Replay.Core.Implementation.BootCdBuilder.Jobs
{
    /// <summary>
    ///   Provides functions for publishing events of boot cd builder job
    /// </summary>
    public class BootCdBuilderJobReportingComponent: BackgroundJobReportingComponent
    {
        /// <summary>
        /// Replaces the generic Queued, Succeeded, Cancelled and Failed events with boot CD event
        /// types. The map is static and shared by every instance.
        /// </summary>
        private static readonly Dictionary<BackgroundJobEventType, System.Type> OverriddenEventsMap = new Dictionary<BackgroundJobEventType, System.Type>
        {
            { BackgroundJobEventType.Queued, typeof(BootCdCreationStartedEvent) },
            { BackgroundJobEventType.Succeeded, typeof(BootCdCreatedEvent) },
            { BackgroundJobEventType.Cancelled, typeof(BootCdCancelledEvent) },
            { BackgroundJobEventType.Failed, typeof(BootCdFailedEvent) }
        };

        /// <summary>
        ///    Create new BootCdBuilderJobReportingComponent object
        /// </summary>
        /// <param name="owner">
        ///   The reference to the job whose actions should be circulated with events
        /// </param>
        public BootCdBuilderJobReportingComponent(IBackgroundJob owner): base(owner, OverriddenEventsMap)
        {
        }

        /// <see cref="BackgroundJobReportingComponent.SelectDetailsInfoInternal"/>
        protected override IEnumerable<EventDetailsInfo> SelectDetailsInfoInternal()
        {
            // Assumes the owner's request is a BootCdBuilderRequest; any other type throws. The
            // path reported is whatever OutputIsoFile holds when details are selected, so the
            // extension is corrected only once the job action has run.
            var request = (BootCdBuilderRequest)Owner.Request;
            yield return new BootCdEventDetailsInfo(request.BuilderParams.OutputIsoFile);
        }
    }
}
