/*
 * Sets up reporting for rollup jobs by giving the base a table from job event kinds to rollup
 * event types, and by supplying the job's details-info objects.
 */
using Replay.Core.Contracts.Events.EventDefinitions;
using System;
using System.Collections.Generic;
using Replay.Core.Implementation.BackgroundJobs.EventsGeneration;
using Replay.Core.Contracts.Events.EventDefinitions.Rollup;
using Replay.Core.Contracts.BackgroundJobs;

namespace Replay.Core.Implementation.Rollup
{
	public class AgentRollupJobReportingComponent : ChildBackgroundJobReportingComponent
	{
		/// <summary>
		/// Only Fail and Start get an entry in the table.
		/// </summary>
		public AgentRollupJobReportingComponent(IBackgroundJob owner) 
			: base(owner, new Dictionary<BackgroundJobEventType, Type>
			{
				[BackgroundJobEventType.Fail] = typeof(RollupJobFailedEvent),
				[BackgroundJobEventType.Start] = typeof(RollupJobStartedEvent)
			}) 
		{}

		/// <summary>
		/// Yields one failed-event details object each time it is enumerated.
		/// </summary>
		protected override IEnumerable<EventDetailsInfo> SelectDetailsInfoInternal()
		{
			yield return new RollupJobFailedEventDetailsInfo();
		}
	}

}
