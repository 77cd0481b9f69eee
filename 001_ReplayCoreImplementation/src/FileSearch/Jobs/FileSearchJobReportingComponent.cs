/*
 * Connects a file search job to event reporting. Generic background job start, success, cancel and
 * failure events are replaced by their file search versions, and every event gets details carrying
 * the owning job's id.
 */
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.Events.EventDefinitions;
using Replay.Core.Contracts.Events.EventDefinitions.FileSearch;
using Replay.Core.Implementation.BackgroundJobs.EventsGeneration;
using Replay.Reporting.Contracts;
using System;
using System.Collections.Generic;

namespace Replay.Core.Implementation.FileSearch.Jobs
{
    public class FileSearchJobReportingComponent : BackgroundJobReportingComponent
    {
        private readonly Guid _searchId;

        /// <summary>
        /// Maps each generic event type to the file search event raised in its place. Event types
        /// not listed here are left to the base component.
        /// </summary>
        private static readonly Dictionary<BackgroundJobEventType, Type> OverriddenEventsMap =
            new Dictionary<BackgroundJobEventType, Type>
                {
                    {BackgroundJobEventType.Started, typeof (FileSearchStartedEvent)},
                    {BackgroundJobEventType.Succeeded, typeof (FileSearchSucceededEvent)},
                    {BackgroundJobEventType.Canceled, typeof (FileSearchCanceledEvent)},
                    {BackgroundJobEventType.Failed, typeof (FileSearchFailedEvent)},
                };

        public FileSearchJobReportingComponent(IBackgroundJob owner)
            : base(owner, OverriddenEventsMap) {
            _searchId = owner.Id;
        }

        /// <summary>
        /// Yields one details entry, keyed by the owner id captured in the constructor.
        /// </summary>
        protected override IEnumerable<EventDetailsInfo> SelectDetailsInfoInternal()
        {
            yield return new FileSearchDetailsInfo(_searchId);
        }
    }
}
