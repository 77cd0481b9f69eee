/*
 * Supplies USB-key-specific event types and details for the USB key job's reporting. A static map
 * swaps the started, finished, failed and canceled event types for USB-key ones and is passed to
 * the base class. The details method yields a single entry built from the request's access path
 * and disk number.
 */
using System.Collections.Generic;
using Replay.Core.Contracts.Appliance.Jobs;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.Events.EventDefinitions;
using Replay.Core.Contracts.Events.EventDefinitions.ApplianceEvents;
using Replay.Core.Implementation.BackgroundJobs.EventsGeneration;

namespace Replay.Core.Implementation.Appliance.Jobs
{
    public sealed class CreateBmrUsbKeyJobReportingComponent : BackgroundJobReportingComponent
    {
        /// <summary>
        /// Shared by all instances; only the four event types listed here are given USB-key event
        /// classes by this map.
        /// </summary>
        private static readonly
            Dictionary<BackgroundJobEventType, System.Type> OverriddenEventsMap =
                new Dictionary<BackgroundJobEventType, System.Type>
                {
                    {
                        BackgroundJobEventType.Started,
                        typeof (CreateBmrUsbKeyJobStartedEvent)
                    },
                    {
                        BackgroundJobEventType.Finished,
                        typeof (CreateBmrUsbKeyJobFinishedEvent)
                    },
                    {
                        BackgroundJobEventType.Failed,
                        typeof (CreateBmrUsbKeyJobFailedEvent)
                    },
                    {
                        BackgroundJobEventType.Canceled,
                        typeof (CreateBmrUsbKeyJobCanceledEvent)
                    }
                };

        public CreateBmrUsbKeyJobReportingComponent(IBackgroundJob owner)
            : base(owner, OverriddenEventsMap)
        {
        }

        #region Overrides of EventGenerationContext

        protected override IEnumerable<EventDetailsInfo> SelectDetailsInfoInternal()
        {
            // Hard cast: the owner's request must be a CreateBmrUsbKeyJobRequest, as it is when
            // the USB key job creates this component with itself.
            var request = (CreateBmrUsbKeyJobRequest)this.Owner.Request;
            // Iterator method: the cast and this construction run only when the sequence is
            // enumerated, and exactly one item is produced.
            yield return new CreateBmrUsbKeyJobDetailsInfo(
                request.TargetAccessPath,
                request.TargetDiskNumber);
        }

        #endregion
    }
}
