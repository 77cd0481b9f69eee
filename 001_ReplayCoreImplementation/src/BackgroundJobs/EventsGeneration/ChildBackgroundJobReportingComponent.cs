using Replay.Core.Contracts.BackgroundJobs;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Replay.Core.Implementation.BackgroundJobs.EventsGeneration
{
    public class ChildBackgroundJobReportingComponent : BackgroundJobReportingComponent
    {
        /// <summary>
        /// The map must not be null, or ContainsKey throws. ToDictionary builds a new map, so later
        /// changes to overriddenEventsMap have no effect.
        /// </summary>
        public ChildBackgroundJobReportingComponent(IBackgroundJob owner, Dictionary<BackgroundJobEventType, Type> overriddenEventsMap) : base(owner, AllEventsTypes.ToDictionary(i => i, i => overriddenEventsMap.ContainsKey(i) ? overriddenEventsMap[i] : /* No events except of the ones listed here are supported for child jobs */ null))
        {
        }
    }
}
