/*
 * Specializes archive job reporting for restore jobs by passing the base class a table that ties
 * four generic lifecycle events to restore-specific event types.
 */
using System;
using System.Collections.Generic;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.Events;
using Replay.Core.Contracts.Events.EventDefinitions.Archive;

namespace Replay.Core.Implementation.Backup.Jobs
{
	public class RestoreJobReportingComponent : ArchiveJobReportingComponent
	{
		private static readonly Dictionary<BackgroundJobEventType, Type> OverriddenEventsMap = new Dictionary<BackgroundJobEventType, Type>
		{
			{ BackgroundJobEventType.JobStarted, typeof( CoreRestoreStartedEvent ) },
			{ BackgroundJobEventType.JobFinished, typeof( CoreRestoreFinishedEvent ) },
			{ BackgroundJobEventType.JobCanceled, typeof( CoreRestoreCanceledEvent ) },
			{ BackgroundJobEventType.JobFailed, typeof( CoreRestoreFailedEvent ) }
		};

		/// <summary>
		/// Hands the owning job unchanged to the base constructor along with the shared static
		/// restore table; no other setup happens here.
		/// </summary>
		public RestoreJobReportingComponent( IBackgroundJob owner ) : base( owner, OverriddenEventsMap )
		{
		}
	}
}
