/*
 * Answers background-job searches by combining the jobs held in memory by the jobs provider with
 * job records read from the reports storage service. Every public query runs the same filter
 * twice: once as a predicate over in-memory BackgroundJobInfo objects, and once as
 * JobInfoFilterParameters passed to the storage. In-memory results always come first, ordered
 * newest first. Database results follow, ordered by StartTime descending. The database query is
 * capped at the oldest completed in-memory job, which is itself excluded by id, so the two sources
 * split the timeline at that job.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Linq.Expressions;
using System.Text.RegularExpressions;
using Replay.Common.Contracts.ApplicationId;
using Replay.Common.Implementation.Utilities.CollectionAlgorithms;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.Storage;
using Replay.Core.Implementation.BackgroundJobs.Resources;
using Replay.Core.Implementation.Reporting;
using Replay.Core.Implementation.Storage;
using Replay.Logging;
using Replay.Reporting.Contracts;

namespace Replay.Core.Implementation.BackgroundJobs
{
	public class BackgroundJobInfoRetriever : IBackgroundJobInfoRetriever
	{
		public BackgroundJobInfoRetriever(IApplicationIdService applicationIdService,
			IBackgroundJobsProvider jobsProvider, IReportsStorageService reportsStorageService)
		{
			_applicationIdService = applicationIdService;
			_jobsProvider = jobsProvider;
			_reportsStorageService = reportsStorageService;
		}

		/// <summary>
		/// Returns all matches as one materialized list, with in-memory jobs ahead of database
		/// jobs; errors from the database query propagate after being logged.
		/// </summary>
		public IEnumerable<BackgroundJobInfoLight> GetMatchingJobs(BackgroundJobSearchParameters jobSearchParameters)
		{
			List<BackgroundJobInfo> jobsInMemory = GetInMemoryJobs(jobSearchParameters);
			IEnumerable<BackgroundJobInfoLight> jobsInDatabase = GetInDatabaseJobs(jobSearchParameters);

			return jobsInMemory.Select(ToBackgroundJobInfoLight).Concat(jobsInDatabase).ToList();
		}

		/// <summary>
		/// Memory results are projected eagerly with infoProjection, while database results are
		/// left to the returned deferred collection; the recordProjection is an expression so the
		/// storage side can translate it.
		/// </summary>
		[SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope",
			Justification = "We need to return the disposable objects")]
		public IDeferredResultCollection<TResult> GetMatchingJobsDeferred<TResult>(
			BackgroundJobSearchParameters jobSearchParameters,
			Func<BackgroundJobInfo, TResult> infoProjection,
			Expression<Func<JobInfoRecord, TResult>> recordProjection)
		{
			List<BackgroundJobInfo> jobsInMemory = GetInMemoryJobs(jobSearchParameters);
			DeferredResultCollection<TResult> jobsInDatabase = GetInDatabaseJobsDeferred(jobSearchParameters, recordProjection);

			return new CompositeCollection<TResult>
			{
				jobsInMemory.Select(infoProjection),
				jobsInDatabase
			};
		}

		/// <summary>
		/// The total is the in-memory count plus the database count, and the database part falls
		/// back to 0 when the storage connection fails.
		/// </summary>
		public int GetMatchingJobsCount(BackgroundJobSearchParameters jobSearchParameters)
		{
			List<BackgroundJobInfo> jobsInMemory = GetInMemoryJobs(jobSearchParameters);
			int jobsInDatabase = GetInDatabaseJobsCount(jobSearchParameters);

			return jobsInMemory.Count + jobsInDatabase;
		}

		/// <summary>
		/// Pages run across both sources as if they were one list, memory first. For example, with
		/// jobsPerPage 10 and page 3, skip is 20. If memory holds 25 matches, it supplies items 20
		/// to 24, and the database is asked for 5 starting at 0. If memory holds 8, it supplies
		/// none, and the database is asked for 10 after skipping 12.
		/// </summary>
		public IEnumerable<BackgroundJobInfoLight> GetMatchingJobs(BackgroundJobSearchParameters jobSearchParameters,
			int jobsPerPage, int page)
		{
			if (jobsPerPage < 1) throw new ArgumentOutOfRangeException(nameof(jobsPerPage), jobsPerPage, BackgroundJobsLocalization.RecordPerPageCountError);
			if (page < 1) throw new ArgumentOutOfRangeException(nameof(page), page, BackgroundJobsLocalization.PageNumberError);

			DateTime startTime = DateTime.UtcNow;
			try
			{
				int skip = (page - 1)*jobsPerPage;

				List<BackgroundJobInfo> allJobsInMemory = GetInMemoryJobs(jobSearchParameters);
				List<BackgroundJobInfo> jobsInMemory = allJobsInMemory.Skip(skip).Take(jobsPerPage)
					.ToList();
				IEnumerable<BackgroundJobInfoLight> result = jobsInMemory.Select(ToBackgroundJobInfoLight);

				// The database is queried only when memory cannot fill the page, so early pages
				// usually need no storage call.
				bool needMoreJobs = jobsInMemory.Count < jobsPerPage;
				if (needMoreJobs)
				{
					// This subtracts the matches that memory already covered from the global
					// offset; it goes negative, clamped to 0, once the page starts inside the
					// memory list.
					var skipFromDatabase = Math.Max(0, skip - allJobsInMemory.Count);
					var takeFromDatabase = jobsPerPage - jobsInMemory.Count;

					List<BackgroundJobInfoLight> jobsInDatabase = GetInDatabaseJobs(jobSearchParameters, skipFromDatabase, takeFromDatabase)
						.ToList();

					result = result.Concat(jobsInDatabase);
				}

				return result.ToList();
			}
			finally
			{
				_logger.Trace("Combining a page of job info took {0} seconds", (DateTime.UtcNow - startTime).TotalSeconds);
			}
		}

		[SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity",
			Justification = "Ok for simple declarative code")]
		private static Func<BackgroundJobInfo, bool> GetJobFilterPredicate(BackgroundJobSearchParameters searchParameters)
		{
			var predicates = new List<Func<BackgroundJobInfo, bool>>();

			if (searchParameters.AgentIds.Any())
			{
				predicates.Add(info => info.Request.AgentIds.Intersect(searchParameters.AgentIds).Any());
			}

			if (!String.IsNullOrEmpty(searchParameters.SummarySearchPattern))
			{
				var jobSummaryRegex = GetJobSummaryRegex(searchParameters);

				predicates.Add(info => jobSummaryRegex.IsMatch(info.Summary));
			}

			if (searchParameters.JobStatusFlags != JobStatusFlags.All)
			{
				IEnumerable<JobStatus> jobStatuses = JobStatusesHelper.GetStatusesFromFlags(searchParameters.JobStatusFlags);

				predicates.Add(info => jobStatuses.Contains(info.Status));
			}

			// DateTime.MinValue serves as "not set" for both bounds, so a bound equal to MinValue
			// is never applied.
			if (searchParameters.MinStartTime != DateTime.MinValue)
			{
				predicates.Add(info => info.StartTime >= searchParameters.MinStartTime);
			}

			if (searchParameters.MaxStartTime != DateTime.MinValue)
			{
				predicates.Add(info => info.StartTime <= searchParameters.MaxStartTime);
			}

			if (searchParameters.JobKindFlags != BackgroundJobKindFlags.All)
			{
				var jobKinds = BackgroundJobKindHelper.GetKindsFromFlags(searchParameters.JobKindFlags);
				// Agent and Core are no kinds of a job's class: a Core's job is one without agent ids (stored under
				// Guid.Empty alone by BackgroundJobReportWriter), a machine's job one with them.
				var agent = searchParameters.JobKindFlags.HasFlag(BackgroundJobKindFlags.Agent);
				var core = searchParameters.JobKindFlags.HasFlag(BackgroundJobKindFlags.Core);

				predicates.Add(info => jobKinds.Contains(info.JobKind) || (info.Request.AgentIds.Any() ? agent : core));
			}

			if (searchParameters.JobTypes.Any())
			{
				predicates.Add(info => searchParameters.JobTypes.Contains(info.JobType));
			}
			// For example, three predicates p1, p2 and p3 fold into info => (p1(info) && p2(info))
			// && p3(info), which stops at the first false.
			return predicates.Any()
				? predicates.Aggregate((acc, i) => info => acc(info) && i(info))
				: (info => true);
		}

		/// <summary>
		/// These map single letters in SummarySearchOptions to regex flags; any other character in
		/// that string is ignored.
		/// </summary>
		private static readonly Dictionary<Char, RegexOptions> RegexOptionsMatches = new Dictionary<Char, RegexOptions>
		{
			{'i', RegexOptions.IgnoreCase},
			{'m', RegexOptions.Multiline},
			{'x', RegexOptions.IgnorePatternWhitespace},
			{'s', RegexOptions.Singleline}
		};

		/// <summary>
		/// A summary regex taking longer than this to match makes IsMatch throw
		/// RegexMatchTimeoutException instead of running on.
		/// </summary>
		private static readonly TimeSpan JobSummaryRegexMatchTimeout = TimeSpan.FromSeconds(1);

		/// <summary>
		/// Regex mode uses the caller's pattern as-is, for example options "is" give Compiled,
		/// IgnoreCase and Singleline. Substring mode escapes the pattern and matches it
		/// case-insensitively anywhere in the summary.
		/// </summary>
		private static Regex GetJobSummaryRegex(BackgroundJobSearchParameters searchParameters)
		{
			switch (searchParameters.SummarySearchMethod)
			{
				case BackgroundJobSearchMethod.Regex:
					var jobSummaryRegexOptions = searchParameters.SummarySearchOptions ?? String.Empty;

					var jobSummaryRegexOptionsFlags = RegexOptionsMatches
						.Where(i => jobSummaryRegexOptions.Contains(i.Key))
						.Aggregate(RegexOptions.Compiled, (acc, i) => acc | i.Value);

					return new Regex(searchParameters.SummarySearchPattern, jobSummaryRegexOptionsFlags,
						JobSummaryRegexMatchTimeout);
				case BackgroundJobSearchMethod.Substring:
					return new Regex(Regex.Escape(searchParameters.SummarySearchPattern), RegexOptions.IgnoreCase,
						JobSummaryRegexMatchTimeout);
				default:
					throw new NotSupportedException(BackgroundJobsLocalization.UnsupportedSearchMethod);
			}
		}

		private List<BackgroundJobInfo> GetInMemoryJobs(BackgroundJobSearchParameters searchParameters)
		{
			// The full job list is scanned only when the status flags include some bit of
			// AllReady; otherwise only the completed jobs are searched.
			ICollection<BackgroundJobInfo> collection =
				(searchParameters.JobStatusFlags & JobStatusFlags.AllReady) != 0
					? _jobsProvider.AllJobsInfo
					: _jobsProvider.CompletedJobsInfo;
			Func<BackgroundJobInfo, bool> filterPredicate = GetJobFilterPredicate(searchParameters);
			// Jobs that have not started have a default StartTime, so their CreationTime is used
			// for the ordering instead.
			Func<BackgroundJobInfo, DateTime> orderingFunc =
				item => item.StartTime != default(DateTime) ? item.StartTime : item.CreationTime;

			return collection.Where(filterPredicate).OrderByDescending(orderingFunc).ToList();
		}

		private int GetInDatabaseJobsCount(BackgroundJobSearchParameters searchParameters)
		{
			// A query is made only when the flags include a final status, because the storage is
			// asked only for such jobs. A StorageConnectionException is swallowed and counted as
			// zero database jobs.
			try
			{
				if (JobStatusesHelper.HasFinalStatus(searchParameters.JobStatusFlags))
				{
					JobInfoFilterParameters filterParameters = GetFilterParameters(searchParameters);

					return (int) _reportsStorageService.GetMatchingJobsCount(filterParameters);
				}
			}
			catch (StorageConnectionException)
			{
			}

			return 0;
		}

		[SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes",
			Justification =
				"Exceptions come from an external service; documentation does not describe possible exceptions in detail")]
		private IEnumerable<BackgroundJobInfoLight> GetInDatabaseJobs(
			BackgroundJobSearchParameters searchParameters, int? skip = null, int? take = null)
		{
			// When no final status is requested, no storage call is made and the result is empty.
			// Other exceptions are logged and rethrown unchanged.
			if (JobStatusesHelper.HasFinalStatus(searchParameters.JobStatusFlags))
			{
				JobInfoFilterParameters filterParameters = GetFilterParameters(searchParameters);
				FetchOptions<JobInfoRecord, BackgroundJobInfoLight> options =
					GetFetchOptions<BackgroundJobInfoLight>(record => ToBackgroundJobInfoLight(record), skip, take);

				try
				{
					return _reportsStorageService.GetMatchingJobs(filterParameters, options);
				}
				catch (Exception e)
				{
					_logger.ErrorException(e, "Somewhat happened when querying the database");
					throw;
				}
			}
			return Enumerable.Empty<BackgroundJobInfoLight>();
		}

		[SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes",
			Justification =
				"Exceptions come from an external service; documentation does not describe possible exceptions in detail")]
		private DeferredResultCollection<TResult> GetInDatabaseJobsDeferred<TResult>(
			BackgroundJobSearchParameters searchParameters,
			Expression<Func<JobInfoRecord, TResult>> projection)
		{
			// This mirrors GetInDatabaseJobs, but it has no paging and returns an empty deferred
			// collection when no final status is requested.
			if (JobStatusesHelper.HasFinalStatus(searchParameters.JobStatusFlags))
			{
				JobInfoFilterParameters filterParameters = GetFilterParameters(searchParameters);
				FetchOptions<JobInfoRecord, TResult> options = GetFetchOptions<TResult>(projection);

				try
				{
					return _reportsStorageService.GetMatchingJobsDeferred(filterParameters, options);
				}
				catch (Exception e)
				{
					_logger.ErrorException(e, "Somewhat happened when querying the database");
					throw;
				}
			}
			return new DeferredResultCollection<TResult>();
		}

		private JobInfoFilterParameters GetFilterParameters(BackgroundJobSearchParameters searchParameters)
		{
			// This is the completed in-memory job with the earliest StartTime, or null when there
			// are none.
			var lastLoggedJob = _jobsProvider.CompletedJobsInfo.OrderBy(x => x.StartTime).FirstOrDefault();

			return new JobInfoFilterParameters()
			{
				CoreIds = _applicationIdService.CoreId.WrapToList(),

				ExcludedJobsIds = lastLoggedJob?.Id.WrapToList(),
				AgentsIds = searchParameters.AgentIds,

				JobKindFlags = searchParameters.JobKindFlags,
				JobTypes = searchParameters.JobTypes,
				JobStatusFlags = searchParameters.JobStatusFlags,

				MaxStartTime = lastLoggedJob?.StartTime ?? searchParameters.MaxStartTime,
				MinStartTime = searchParameters.MinStartTime,

				SummarySearchMethod = searchParameters.SummarySearchMethod,
				SummarySearchPattern = searchParameters.SummarySearchPattern,
				SummarySearchOptions = searchParameters.SummarySearchOptions
			};
		}

		/// <summary>
		/// A null skip or take is passed through as null. Sorting by StartTime descending matches
		/// the newest-first order of the in-memory list.
		/// </summary>
		private static FetchOptions<JobInfoRecord, TResult> GetFetchOptions<TResult>(
			Expression<Func<JobInfoRecord, TResult>> projection,
			int? skip = null, int? take = null)
		{
			return new FetchOptions<JobInfoRecord, TResult>
			{
				Skip = skip,
				Take = take,
				Projection = projection,
				OrderByDirection = OrderByDirection.Descending,
				OrderByKeyId = x => x.StartTime
			};
		}

		/// <summary>
		/// This copies only the summary fields that the light view needs from a stored record.
		/// </summary>
		private static BackgroundJobInfoLight ToBackgroundJobInfoLight(JobInfoRecord jobInfoRecord)
		{
			return new BackgroundJobInfoLight
			{
				Id = jobInfoRecord.JobId,
				Summary = jobInfoRecord.JobSummary,
				Status = jobInfoRecord.JobStatus,
				CreationTime = jobInfoRecord.CreationTime,
				StartTime = jobInfoRecord.StartTime,
				EndTime = jobInfoRecord.EndTime
			};
		}

		private static BackgroundJobInfoLight ToBackgroundJobInfoLight(BackgroundJobInfo jobInfo)
		{
			return jobInfo.ToBackgroundJobInfoLight();
		}

		private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

		private readonly IApplicationIdService _applicationIdService;
		private readonly IBackgroundJobsProvider _jobsProvider;
		private readonly IReportsStorageService _reportsStorageService;
	}
}
