/*
 * Converts between single job statuses and the combined JobStatusFlags. It tells whether flags
 * hold any final bit and turns final flags into task continuation options. Several statuses share
 * one flag, so converting statuses to flags and back can return more statuses than went in.
 */
namespace Replay.Core.Implementation.BackgroundJobs
{
	using System.Collections.Generic;
	using System.Linq;
	using System.Threading.Tasks;

	using Contracts.BackgroundJobs;

	using Replay.Reporting.Contracts;

	public static class JobStatusesHelper
	{
		private const JobStatusFlags _finalMask = (JobStatusFlags)448;

		private static readonly Dictionary<JobStatus, JobStatusFlags> _statusToStatusFlags;
		private static readonly IEnumerable<JobStatusFlags> _finalStatuses;
		private static readonly Dictionary<JobStatusFlags, TaskContinuationOptions> _statusFlagsToContinuationOptions;

		static JobStatusesHelper()
		{
			// Pending, Preparing and RetryingBeforeInProgress all map to Queued, so
			// GetStatusesFromFlags(Queued) yields four statuses.
			_statusToStatusFlags = new Dictionary<JobStatus, JobStatusFlags>
			{
				{ JobStatus.NotStarted, JobStatusFlags.NotStarted },
				{ JobStatus.Queued, JobStatusFlags.Queued },
				{ JobStatus.Pending, JobStatusFlags.Queued },
				{ JobStatus.Preparing, JobStatusFlags.Queued },
				{ JobStatus.RetryingBeforeInProgress, JobStatusFlags.Queued },
				{ JobStatus.InProgress, JobStatusFlags.InProgress },
				{ JobStatus.Running, JobStatusFlags.Running },
				{ JobStatus.Blocked, JobStatusFlags.Blocked },
				{ JobStatus.CancellationInProgress, JobStatusFlags.CancellationInProgress },
				{ JobStatus.Success, JobStatusFlags.Succeeded },
				{ JobStatus.Failed, JobStatusFlags.Failed },
				{ JobStatus.Canceled, JobStatusFlags.Cancelled }
			};
			_finalStatuses = new[] { JobStatusFlags.Succeeded, JobStatusFlags.Failed, JobStatusFlags.Cancelled };
			// A final status left out of the flags excludes the task outcome that stands for it.
			_statusFlagsToContinuationOptions = new Dictionary<JobStatusFlags, TaskContinuationOptions>
			{
				{ JobStatusFlags.Succeeded, TaskContinuationOptions.NotOnRanToCompletion },
				{ JobStatusFlags.Failed, TaskContinuationOptions.NotOnFaulted },
				{ JobStatusFlags.Cancelled, TaskContinuationOptions.NotOnCanceled }
			};
		}

		public static IEnumerable<JobStatus> GetStatusesFromFlags(JobStatusFlags statusFlags)
		{
			// A status matches when every bit of its flag is set in statusFlags; None returns an
			// empty sequence at once.
			return
				statusFlags == JobStatusFlags.None
					? Enumerable.Empty<JobStatus>()
					: _statusToStatusFlags.Where(i => statusFlags.HasFlag(i.Value)).Select(i => i.Key);
		}

		public static JobStatusFlags GetFlagsFromStatuses(IEnumerable<JobStatus> statuses)
		{
			var flags = JobStatusFlags.None;
			// Intersect drops statuses missing from the map and collapses duplicates, so an empty
			// or unknown input gives None.
			foreach (var status in statuses.Intersect(_statusToStatusFlags.Keys))
			{
				flags |= _statusToStatusFlags[status];
			}

			return flags;
		}

		public static bool HasFinalStatus(this JobStatusFlags statusFlags)
		{
			// True when any bit of _finalMask is set, even if bits outside it are present as well.
			return (statusFlags & _finalMask) != JobStatusFlags.None;
		}

		public static TaskContinuationOptions GetContinuationOptionsFromFlags(JobStatusFlags statusFlags)
		{
			// Rejects both empty flags and any bit outside _finalMask.
			if ((statusFlags & ~_finalMask) != JobStatusFlags.None || statusFlags == JobStatusFlags.None)
			{
				throw new System.ArgumentException("Non-final statuses are not allowed for job continuation.");
			}

			// For Succeeded|Failed, if it passes the check above, only Cancelled is left out,
			// giving NotOnCanceled, so the continuation runs on success or fault. Passing all
			// three gives None.
			return _finalStatuses.Aggregate(
				TaskContinuationOptions.None,
				(options, flag) => options | (statusFlags.HasFlag(flag) ? TaskContinuationOptions.None : _statusFlagsToContinuationOptions[flag])
			);
		}
	}
}
