/*
 * Specializes archive job reporting for backup jobs by handing the base class a table that ties
 * four generic job lifecycle events to backup-specific event types.
 */
using System;
using System.Collections.Generic;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.Events;
using Replay.Core.Contracts.Events.EventDefinitions.Archive;

namespace Replay.Core.Implementation.Backup.Jobs
{
	public class BackupJobReportingComponent : ArchiveJobReportingComponent
	{
		/// <summary>
		/// Static, so every instance shares this one table; it holds only the start, finish, cancel
		/// and fail events.
		/// </summary>
		private static readonly Dictionary<BackgroundJobEventType, Type> OverriddenEventsMap = new Dictionary<BackgroundJobEventType, Type>
		{
			{ BackgroundJobEventType.JobStarted, typeof( CoreBackupStartedEvent ) },
			{ BackgroundJobEventType.JobFinished, typeof( CoreBackupFinishedEvent ) },
			{ BackgroundJobEventType.JobCanceled, typeof( CoreBackupCanceledEvent ) },
			{ BackgroundJobEventType.JobFailed, typeof( CoreBackupFailedEvent ) }
		};

		public BackupJobReportingComponent( IBackgroundJob owner ) : base( owner, OverriddenEventsMap )
		{
		}
	}
}
