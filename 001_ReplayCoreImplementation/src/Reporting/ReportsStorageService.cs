/*
 * Stores the job history as MongoDB records and answers the report queries on it: counts of cores
 * and agents, the earliest and latest job start, filtered job lists and per-agent tallies of final
 * statuses. Every query runs inside MongoDatabaseStorageService.WithRecords, which hands a
 * collection to a lambda. Each driver call is awaited synchronously through .Result and uses the
 * base class's CancellationToken. Caller-supplied JobInfoFilterParameters become one MongoDB
 * filter in CreateFilterDefinition, and FetchOptions become FindOptions in CreateFindOptions. That
 * way the count, list, deferred and statistic queries all apply the same selection rules.
 */
using MongoDB.Bson;
using Replay.Common.WhiteLabeling.Contracts;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Implementation.BackgroundJobs;
using Replay.Core.Implementation.Storage;
using Replay.Localization.Base.Contracts;
using Replay.Reporting.Contracts;
using Replay.Reporting.Contracts.SummaryReport;
using Replay.ServiceHost.Contracts.Services;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using MongoDB.Driver;
using static Replay.Common.Implementation.Utilities.CollectionAlgorithms.EnumerableExtensions;
using System.Diagnostics.CodeAnalysis;
using System.Text.RegularExpressions;

namespace Replay.Core.Implementation.Reporting
{
    [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling",
        Justification = "I cannot avoid this.")]
    public sealed class ReportsStorageService : MongoStorageServiceBase<JobInfoRecord>, IReportsStorageService
    {
        private readonly IWhiteLabelingService _whiteLabelingService;

        public ReportsStorageService(IMongoDatabaseStorageService databaseStorageService,
            IWhiteLabelingService whiteLabelingService,
            IServicesContainer servicesContainer) : base(databaseStorageService, servicesContainer)
        {
            _whiteLabelingService = whiteLabelingService;
        }

        /// <summary>
        /// Overrides the base class's default order with descending EndTime, so where the base
        /// applies it, the most recently ended jobs come first.
        /// </summary>
        protected override SortDefinition<JobInfoRecord> DefaultSorting => DescSortByEndTime;

        /// <summary>
        /// Maps each core id to the name it carried most recently. The server groups records by the
        /// (CoreId, CoreName, CoreDisplayName) triple and keeps each triple's newest CreationTime.
        /// The client then regroups by CoreId and takes the triple with the newest time. For
        /// example, a core shown as "A" in older records and as "B" in newer ones maps to the
        /// composed name built from "B".
        /// </summary>
        public IDictionary<Guid, string> GetCoreIds()
        {
            return MongoDatabaseStorageService.WithRecords<JobInfoRecord, IDictionary<Guid, string>>(collection =>
            {
                var cursor = collection
                    .Aggregate()
                    .Group(
                        x => new
                        {
                            x.CoreId,
                            x.CoreName,
                            x.CoreDisplayName
                        },
                        g => new
                        {
                            g.Key,
                            DateTime = g.Max(y => y.CreationTime)
                        })
                    .ToListAsync(CancellationToken)
                    .Result;

                return
                    cursor.GroupBy(
                              x => x.Key.CoreId,
                              (coreId, enumerable) =>
                              {
                                  var most = enumerable.OrderByDescending(y => y.DateTime).First().Key;
                                  return new
                                  {
                                      coreId,
                                      ActualName = ComposeCoreName(most.CoreName, most.CoreDisplayName)
                                  };
                              })
                          .ToDictionary(x => x.coreId, x => x.ActualName);
            });
        }

        /// <summary>
        /// Example: ("srv1", null) or ("srv1", "") gives "srv1", ("srv1", "srv1") gives "srv1", and
        /// ("srv1", "Main") gives "Main (srv1)". The invariant culture keeps the format independent
        /// of the thread culture.
        /// </summary>
        private static string ComposeCoreName(string coreName, string coreDisplayName)
        {
            return string.IsNullOrEmpty(coreDisplayName)
                ? coreName
                : coreDisplayName == coreName
                    ? coreDisplayName
                    : string.Format(CultureInfo.InvariantCulture, "{0} ({1})", coreDisplayName, coreName);
        }

        /// <summary>
        /// Counts the distinct CoreId values in the collection through CountFromCursor, passing no
        /// predicate.
        /// </summary>
        public long GetCoreCount()
        {
            return MongoDatabaseStorageService.WithRecords<JobInfoRecord, long>(collection =>
            {
                var cursor = collection.DistinctAsync(x => x.CoreId, x => true, null, CancellationToken).Result;
                return CountFromCursor(cursor, null);
            });
        }

        /// <summary>
        /// Unwinding AgentIds turns a job with several agents into one document per agent id. The
        /// projection and group then reduce these to one document per distinct id.
        /// </summary>
        public long GetAgentCount()
        {
            return MongoDatabaseStorageService.WithRecords<JobInfoRecord, long>(collection =>
            {
                var cursor = collection
                    .Aggregate()
                    .Unwind<JobInfoRecord, BsonDocument>(x => x.AgentIds)
                    .Project(new { _id = "$AgentIds" }.ToBsonDocument())
                    .Group(new { _id = "$_id" }.ToBsonDocument())
                    .ToCursorAsync(CancellationToken)
                    .Result;

                // Guid.Empty is left out of the count, because the kind filter below treats that
                // id as the mark of a Core's own job rather than as an agent.
                return CountFromCursor(cursor, doc => doc["_id"].AsGuid != default(Guid));
            });
        }


        /// <summary>
        /// Returns the StartTime of the first record in ascending StartTime order, converted to
        /// UTC. An empty collection yields a UTC DateTime of zero ticks instead of failing.
        /// </summary>
        public DateTime GetEarliestJobStartTime()
        {
            return MongoDatabaseStorageService.WithRecords<JobInfoRecord, DateTime>(collection =>
            {
                var earliest = collection
                    .Find(EmptyFilter)
                    .SortBy(x => x.StartTime)
                    .FirstOrDefaultAsync(CancellationToken)
                    .Result;

                return
                    (earliest == null)
                        ? new DateTime(0, DateTimeKind.Utc)
                        : earliest.StartTime.ToUniversalTime();
            });
        }

        /// <summary>
        /// Mirrors GetEarliestJobStartTime with a descending sort, so the value returned is the
        /// latest StartTime; an empty collection again yields zero ticks in UTC.
        /// </summary>
        public DateTime GetLatestJobStartTime()
        {
            return MongoDatabaseStorageService.WithRecords<JobInfoRecord, DateTime>(collection =>
            {
                var earliest = collection
                    .Find(EmptyFilter)
                    .SortByDescending(x => x.StartTime)
                    .FirstOrDefaultAsync(CancellationToken)
                    .Result;

                return
                    (earliest == null)
                        ? new DateTime(0, DateTimeKind.Utc)
                        : earliest.StartTime.ToUniversalTime();
            });
        }


        /// <summary>
        /// Builds the same filter as GetMatchingJobs, so a count taken with the same parameters
        /// matches the number of records a list query selects before skip and limit.
        /// </summary>
        public long GetMatchingJobsCount(JobInfoFilterParameters filterParameters)
        {
            var filter = CreateFilterDefinition(filterParameters);
            return MongoDatabaseStorageService.WithRecords<JobInfoRecord, long>(
                collection => collection.CountAsync(filter, null, CancellationToken).Result);
        }


        /// <summary>
        /// Reads every batch into a List before returning, so the server cursor is finished by the
        /// time the caller sees the result. Passing false leaves NoCursorTimeout off.
        /// </summary>
        public IEnumerable<TOutput> GetMatchingJobs<TOutput>(JobInfoFilterParameters filterParameters,
            FetchOptions<JobInfoRecord, TOutput> fetchOptions)
        {
            var filter = CreateFilterDefinition(filterParameters);
            var options = CreateFindOptions(fetchOptions, false);

            return MongoDatabaseStorageService.WithRecords<JobInfoRecord, List<TOutput>>(collection =>
                collection.FindAsync(filter, options, CancellationToken).Result.ToListAsync(CancellationToken)
                    .Result);
        }

        public DeferredResultCollection<TOutput> GetMatchingJobsDeferred<TOutput>(
            JobInfoFilterParameters filterParameters, FetchOptions<JobInfoRecord, TOutput> fetchOptions)
        {
            var filter = CreateFilterDefinition(filterParameters);
            // Passing true sets NoCursorTimeout, so the server does not close the cursor while it
            // sits idle between a slow consumer's reads.
            var options = CreateFindOptions(fetchOptions, true);

            // Loading even cursor, yet result is not materialized.
            var cursor = MongoDatabaseStorageService.WithRecords<JobInfoRecord, IAsyncCursor<TOutput>>(
                collection => collection.FindAsync(filter, options, CancellationToken).Result);

            // Wrap into deferrer collection wrapper, that will release MongoDB cursor as soon as it's finished using.
            // MongoDB driver has internal bug, that leads to exception when adding new event while driver is doing find operation on database.
            // To workaround this, try to keep driver's find uncompleted as long as we use it.
            return new DeferredResultCollection<TOutput>(cursor, CancellationToken);
        }
        /// <summary>
        /// Removes one core's records whose EndTime is strictly earlier than the timestamp; a
        /// record ending exactly at the timestamp is kept.
        /// </summary>
        public override void DeleteOlderThan(DateTime olderThanUtcTimestamp, Guid coreId)
        {
            Delete(er => er.EndTime < olderThanUtcTimestamp && er.CoreId == coreId);
        }

        public IDictionary<Guid, JobStatistic> GetJobsStatisticByAgentId(JobInfoFilterParameters filterParameters)
        {
            // Counts the final statuses of the matching jobs per agent; a job of several agents
            // counts for each of them.
            var result = new Dictionary<Guid, JobStatistic>();
            foreach (var record in SelectForStatistic(filterParameters))
            {
                // A record with null AgentIds contributes to no agent.
                foreach (var agentId in record.AgentIds ?? new List<Guid>())
                {
                    JobStatistic statistic;
                    if (!result.TryGetValue(agentId, out statistic))
                    {
                        statistic = new JobStatistic();
                        result.Add(agentId, statistic);
                    }
                    // An agent gets an entry as soon as one of its jobs matches. A status other
                    // than Success, Failed or Canceled leaves all three of its counts at zero.
                    CountStatus(statistic, record.JobStatus);
                }
            }
            return result;
        }

        public IDictionary<Guid, IEnumerable<ExtendedJobStatistic>> GetJobsSummaryByAgentId(JobInfoFilterParameters filterParameters)
        {
            // As GetJobsStatisticByAgentId, with one statistic per job type of each agent.
            var result = new Dictionary<Guid, Dictionary<BackgroundJobType, ExtendedJobStatistic>>();
            foreach (var record in SelectForStatistic(filterParameters))
            {
                foreach (var agentId in record.AgentIds ?? new List<Guid>())
                {
                    Dictionary<BackgroundJobType, ExtendedJobStatistic> byType;
                    if (!result.TryGetValue(agentId, out byType))
                    {
                        byType = new Dictionary<BackgroundJobType, ExtendedJobStatistic>();
                        result.Add(agentId, byType);
                    }
                    ExtendedJobStatistic statistic;
                    // Statistics are keyed by JobTypeValue. The JobType copied into a new entry
                    // comes from the first record of that type seen for the agent.
                    if (!byType.TryGetValue(record.JobTypeValue, out statistic))
                    {
                        statistic = new ExtendedJobStatistic { JobTypeValue = (int)record.JobTypeValue, JobType = record.JobType };
                        byType.Add(record.JobTypeValue, statistic);
                    }
                    CountStatus(statistic, record.JobStatus);
                }
            }
            // Each agent's inner dictionary is flattened to a list of per-type statistics, in that
            // dictionary's enumeration order.
            return result.ToDictionary(x => x.Key, x => (IEnumerable<ExtendedJobStatistic>)x.Value.Values.ToList());
        }

        /// <summary>
        /// Loads every matching record, but the projection fills only the five fields the tallies
        /// read; all other fields keep their defaults.
        /// </summary>
        private List<JobInfoRecord> SelectForStatistic(JobInfoFilterParameters filterParameters)
        {
            var filter = CreateFilterDefinition(filterParameters);
            return MongoDatabaseStorageService.WithRecords<JobInfoRecord, List<JobInfoRecord>>(collection =>
                collection.Find(filter)
                    .Project(x => new JobInfoRecord { JobId = x.JobId, AgentIds = x.AgentIds, JobStatus = x.JobStatus, JobTypeValue = x.JobTypeValue, JobType = x.JobType })
                    .ToList(CancellationToken));
        }

        /// <summary>
        /// Receives both JobStatistic and ExtendedJobStatistic instances; any status outside the
        /// three cases is ignored.
        /// </summary>
        private static void CountStatus(JobStatistic statistic, JobStatus status)
        {
            switch (status)
            {
                case JobStatus.Success:
                    statistic.SucceededJobsCount++;
                    break;
                case JobStatus.Failed:
                    statistic.FailedJobsCount++;
                    break;
                case JobStatus.Canceled:
                    statistic.CanceledJobsCount++;
                    break;
            }
        }

        /// <summary>
        /// Starts from an empty document, which matches every record, and ANDs in one clause per
        /// parameter that is set. A null or empty list, None or Unspecified kind flags, zero status
        /// flags, DateTime.MinValue and an empty pattern each mean "no restriction".
        /// filterParameters itself must be non-null, since it is dereferenced directly.
        /// </summary>
        private static FilterDefinition<JobInfoRecord> CreateFilterDefinition(
            JobInfoFilterParameters filterParameters)
        {
            FilterDefinition<JobInfoRecord> filter = new BsonDocument();
            var builder = Builders<JobInfoRecord>.Filter;

            if (!filterParameters.CoreIds.IsNullOrEmpty())
            {
                filter &= builder.In(x => x.CoreId, filterParameters.CoreIds);
            }

            if (!filterParameters.AgentsIds.IsNullOrEmpty())
            {
                // AnyIn matches a record when at least one of its agent ids appears in the
                // requested list.
                filter &= builder.AnyIn(x => x.AgentIds, filterParameters.AgentsIds);
            }

            if (!filterParameters.ExcludedJobsIds.IsNullOrEmpty())
            {
                // Nin removes the listed job ids from the result whatever the other clauses
                // select.
                filter &= builder.Nin(x => x.JobId, filterParameters.ExcludedJobsIds);
            }

            if (!filterParameters.JobTypes.IsNullOrEmpty())
            {
                filter &= builder.In(x => x.JobTypeValue, filterParameters.JobTypes);
            }

            var kinds = filterParameters.JobKindFlags;
            if ((kinds != BackgroundJobKindFlags.None) & (kinds != BackgroundJobKindFlags.Unspecified))
            {
                var kindsToInclude = BackgroundJobKindHelper.GetKindsFromFlags(kinds);
                // The class kinds, the Core alternative and the Agent alternative are OR-ed
                // together. A record therefore passes if it satisfies any requested kind, and the
                // combined clause is then AND-ed with the rest.
                var kindFilter = builder.In(x => x.JobKind, kindsToInclude);
                // Agent and Core are no kinds of a job's class: a record tells a Core's job from a machine's by its
                // agent ids, a Core's job having Guid.Empty alone (BackgroundJobReportWriter).
                if (kinds.HasFlag(BackgroundJobKindFlags.Core))
                {
                    kindFilter |= builder.AnyEq(x => x.AgentIds, Guid.Empty);
                }
                if (kinds.HasFlag(BackgroundJobKindFlags.Agent))
                {
                    kindFilter |= builder.Not(builder.AnyEq(x => x.AgentIds, Guid.Empty));
                }
                filter &= kindFilter;
            }

            // Status flags outside StatusesForReports are masked away. No clause is added when the
            // caller sets no flags, or when the masked set covers all of StatusesForReports,
            // because then the clause could not exclude any recorded job.
            var flags = filterParameters.JobStatusFlags & StatusesForReports;
            if ((filterParameters.JobStatusFlags != 0) && ((int) flags != (int) StatusesForReports))
            {
                var statusesToInclude = JobStatusesHelper.GetStatusesFromFlags(flags);
                filter &= builder.In(x => x.JobStatus, statusesToInclude);
            }

            // Both start-time bounds are inclusive (Gte and Lte), and each is applied only when it
            // differs from DateTime.MinValue.
            if (filterParameters.MinStartTime != DateTime.MinValue)
            {
                filter &= builder.Gte(x => x.StartTime, filterParameters.MinStartTime);
            }

            if (filterParameters.MaxStartTime != DateTime.MinValue)
            {
                filter &= builder.Lte(x => x.StartTime, filterParameters.MaxStartTime);
            }

            if (filterParameters.MaxCreationTime != DateTime.MinValue)
            {
                filter &= builder.Lte(x => x.CreationTime, filterParameters.MaxCreationTime);
            }

            // ByRegex passes the pattern and options to MongoDB unchanged. ByContent escapes regex
            // metacharacters and matches case-insensitively, so "a.b" becomes "a\.b" and matches
            // only the literal text. Any other method throws, but only when a pattern is given.
            if (!string.IsNullOrEmpty(filterParameters.SummarySearchPattern))
            {
                BsonRegularExpression regex;
                switch (filterParameters.SummarySearchMethod)
                {
                    case BackgroundJobSearchMethod.ByRegex:
                        regex = new BsonRegularExpression(
                            filterParameters.SummarySearchPattern,
                            filterParameters.SummarySearchOptions);
                        break;
                    case BackgroundJobSearchMethod.ByContent:
                        var pattern = Regex.Escape(filterParameters.SummarySearchPattern);
                        regex = new BsonRegularExpression(pattern, "i");
                        break;
                    default:
                        throw new ArgumentException("Unexpected summary search method");
                }

                filter &= builder.Regex(x => x.JobSummary, regex);
            }

            return filter;
        }

        /// <summary>
        /// Skip and Limit come straight from fetchOptions. A sort is set only when a key is given,
        /// and the projection expression maps each record to TOutput on the server side. BatchSize
        /// 1000 caps the number of documents fetched per round trip.
        /// </summary>
        private static FindOptions<JobInfoRecord, TOutput> CreateFindOptions<TOutput>(
            FetchOptions<JobInfoRecord, TOutput> fetchOptions, bool deferResult)
        {
            return new FindOptions<JobInfoRecord, TOutput>
            {
                NoCursorTimeout = deferResult,
                BatchSize = 1000,
                Skip = fetchOptions.Skip,
                Limit = fetchOptions.Take,
                Sort = (fetchOptions.OrderByKeyId == null)
                    ? null
                    : CreateSortDefinition(fetchOptions.OrderByKeyId, fetchOptions.OrderByDirection),

                Projection = fetchOptions.Projection != null
                    ? Builders<JobInfoRecord>.Projection.Expression(fetchOptions.Projection)
                    : null
            };
        }

        /// <summary>
        /// Translates the key expression and direction into a driver sort; any direction value
        /// other than the two handled throws ArgumentOutOfRangeException.
        /// </summary>
        private static SortDefinition<JobInfoRecord> CreateSortDefinition(
            System.Linq.Expressions.Expression<Func<JobInfoRecord, object>> keyPropertyId,
            OrderByDirection direction)
        {
            switch (direction)
            {
                case OrderByDirection.Descending:
                    return Builders<JobInfoRecord>.Sort.Descending(keyPropertyId);
                case OrderByDirection.Ascending:
                    return Builders<JobInfoRecord>.Sort.Ascending(keyPropertyId);
                default:
                    throw new ArgumentOutOfRangeException(nameof(direction), direction, null);
            }
        }

        /// <summary>
        /// The statuses a job can have in the job history: it is recorded when it has ended.
        /// </summary>
        private const JobStatusFlags StatusesForReports = JobStatusFlags.Completed;

        /// <summary>
        /// An empty BSON document used as a filter matches every record.
        /// </summary>
        private static readonly BsonDocument EmptyFilter = new BsonDocument();

        private static readonly SortDefinition<JobInfoRecord> DescSortByEndTime =
            Builders<JobInfoRecord>.Sort.Descending(e => e.EndTime);
    }
}
