/*
 * Stores saved Core state records in a MongoDB collection through the shared storage base, newest
 * first unless a sort key is given. Deletion prunes one Core's records older than a cutoff. The
 * usage query builds a filter from the optional parameters, picks a sort order, reads the matching
 * page of whole records and projects each record in memory.
 */
namespace Replay.Core.Implementation.PersistCoreState
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using MongoDB.Driver;
    using Replay.Core.Implementation.Reporting;
    using Replay.Core.Implementation.Storage;
    using Replay.ServiceHost.Contracts.Services;

    /// <summary>
    /// The saved Core states in the Core's database, newest first.
    /// </summary>
    public sealed class CoreStateStorageService : MongoStorageServiceBase<CoreStateInfoRecord>, ICoreStateStorageService
    {
        public CoreStateStorageService(IMongoDatabaseStorageService databaseStorageService, IServicesContainer servicesContainer)
            : base(databaseStorageService, servicesContainer)
        {
        }

        /// <summary>
        /// Used whenever the caller names no sort key; descending on the timestamp puts the newest
        /// state first.
        /// </summary>
        protected override SortDefinition<CoreStateInfoRecord> DefaultSorting
        {
            get { return Builders<CoreStateInfoRecord>.Sort.Descending(x => x.UtcTimestamp); }
        }

        /// <summary>
        /// Only strictly older records are removed, so a record stamped exactly at the cutoff is
        /// kept, and records of other Cores are never touched.
        /// </summary>
        public override void DeleteOlderThan(DateTime olderThanUtcTimestamp, Guid coreId)
        {
            Delete(record => record.UtcTimestamp < olderThanUtcTimestamp && record.CoreId == coreId);
        }

        public IEnumerable<TOutput> GetStorageUsage<TOutput>(RepositoryUsageFilterParameters filterParameters, FetchOptions<CoreStateInfoRecord, TOutput> fetchOptions)
        {
            var builder = Builders<CoreStateInfoRecord>.Filter;
            // The empty filter matches every record, so with null parameters the whole collection
            // is read; each condition below is ANDed onto it.
            var filter = builder.Empty;
            if (filterParameters != null)
            {
                // A null or empty id list adds no condition, which means all Cores rather than
                // none.
                var coreIds = filterParameters.CoreIds == null ? new List<Guid>() : filterParameters.CoreIds.ToList();
                if (coreIds.Any())
                {
                    filter &= builder.In(x => x.CoreId, coreIds);
                }

                if (filterParameters.ChangeStartTime.HasValue)
                {
                    // Both bounds are inclusive and converted to UTC to match the stored
                    // timestamps; a start of 10:00 local at UTC+2 filters from 08:00 UTC.
                    filter &= builder.Gte(x => x.UtcTimestamp, filterParameters.ChangeStartTime.Value.ToUniversalTime());
                }

                if (filterParameters.ChangeEndTime.HasValue)
                {
                    filter &= builder.Lte(x => x.UtcTimestamp, filterParameters.ChangeEndTime.Value.ToUniversalTime());
                }
            }

            SortDefinition<CoreStateInfoRecord> sorting = DefaultSorting;
            if (fetchOptions.OrderByKeyId != null)
            {
                sorting = fetchOptions.OrderByDirection == OrderByDirection.Descending
                    ? Builders<CoreStateInfoRecord>.Sort.Descending(fetchOptions.OrderByKeyId)
                    : Builders<CoreStateInfoRecord>.Sort.Ascending(fetchOptions.OrderByKeyId);
            }

            // Checked after the filter and sort are built but before any read, so a missing
            // projection never queries the database.
            if (fetchOptions.Projection == null)
            {
                throw new ArgumentException("A projection of the stored records is required.", nameof(fetchOptions));
            }

            // The projection method is not known to the database, so whole records are read and
            // projected here.
            var project = fetchOptions.Projection.Compile();
            // ToList runs the query and the projection here, so the caller gets a filled list
            // rather than a deferred sequence.
            return SelectRangeInternal(filter, sorting, fetchOptions.Skip, fetchOptions.Take).Select(project).ToList();
        }
    }
}
