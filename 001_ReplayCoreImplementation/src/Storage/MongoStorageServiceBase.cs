using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;
using MongoDB.Bson;
using MongoDB.Driver;
using Replay.ServiceHost.Contracts.Services;
using Replay.ServiceHost.Implementation.Services;

namespace Replay.Core.Implementation.Storage
{
    /// <summary>
    /// A base class for all services that works with mongo db storage
    /// </summary>
    public abstract class MongoStorageServiceBase<T> : BaseService, IDatabaseStorageRepository<T>
    {
        /// <summary>
        /// Default Id property in Mongo based classes
        /// </summary>
        private const string IdPropertyName = "_id";

        /// <summary>
        /// A cancellation token from the container to allow a correct shutdown
        /// </summary>
        private readonly CancellationToken _shutdownCancellationToken;

        /// <summary>
        /// A helper mongo storage service that will do most of the basic functionality
        /// </summary>
        private readonly IMongoDatabaseStorageService _mongoDatabaseStorageService;

        /// <summary>
        /// The cancellation token
        /// </summary>
        protected CancellationToken CancellationToken => _shutdownCancellationToken;

        /// <summary>
        /// The mongo database storage service
        /// </summary>
        protected IMongoDatabaseStorageService MongoDatabaseStorageService => _mongoDatabaseStorageService;

        /// <summary>
        /// A wrapper for sorting method of a service
        /// </summary>
        protected abstract SortDefinition<T> DefaultSorting { get; }

        /// <summary>
        /// An empty filter
        /// </summary>
        private static readonly BsonDocument EmptyFilter = new BsonDocument();

        ///<inheritdoc cref="IDatabaseStorageRepository{T}"/>
        public abstract void DeleteOlderThan(DateTime olderThanUtcTimestamp, Guid coreId);

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="mongoDatabaseStorageService"></param>
        /// <param name="servicesContainer"></param>
        protected MongoStorageServiceBase(IMongoDatabaseStorageService mongoDatabaseStorageService,
            IServicesContainer servicesContainer)
        {
            // The shutdown token is captured once and shared by every query this store runs.
            _shutdownCancellationToken = servicesContainer.ShutdownCancellationToken;
            _mongoDatabaseStorageService = mongoDatabaseStorageService;
        }

        ///<inheritdoc cref="IDatabaseStorageRepository{T}"/>
        public override void Initialize()
        {
            base.Initialize();
        }

        ///<inheritdoc cref="IDatabaseStorageRepository{T}"/>
        public Task AddAsync(T newRecord)
        {
            return _mongoDatabaseStorageService.WithRecords<T, Task>(e => e.InsertOneAsync(newRecord));
        }

        ///<inheritdoc cref="IDatabaseStorageRepository{T}"/>
        public Task AddRangeAsync(IEnumerable<T> newRecords)
        {
            return _mongoDatabaseStorageService.WithRecords<T, Task>(e => e.InsertManyAsync(newRecords));
        }

        ///<inheritdoc cref="IDatabaseStorageRepository{T}"/>
        public long Count()
        {
            return CountInternal();
        }

        ///<inheritdoc cref="IDatabaseStorageRepository{T}"/>
        public T SelectById(Guid recordId)
        {
            // Blocks on the lookup and yields default(T) when no record has this id.
            return _mongoDatabaseStorageService.WithRecords<T, T>(e =>
                e.Find(Builders<T>.Filter.Eq(IdPropertyName, recordId)).FirstOrDefaultAsync(CancellationToken).Result);
        }

        ///<inheritdoc cref="IDatabaseStorageRepository{T}"/>
        public IEnumerable<T> SelectAll()
        {
            // Returns every record in default order with no paging.
            return SelectRangeInternal(filterDefinition: null);
        }

        ///<inheritdoc cref="IDatabaseStorageRepository{T}"/>
        public IEnumerable<T> SelectRange(Expression<Func<T, bool>> predicate)
        {
            return SelectRangeInternal(Builders<T>.Filter.Where(predicate));
        }

        ///<inheritdoc cref="IDatabaseStorageRepository{T}"/>
        public IEnumerable<T> SelectRange(Expression<Func<T, bool>> predicate, int skipCount, int max)
        {
            // skipCount and max become the server-side skip and limit, applied after the default
            // sorting.
            return SelectRangeInternal(Builders<T>.Filter.Where(predicate), skipCount: skipCount, max: max);
        }

        ///<inheritdoc cref="IDatabaseStorageRepository{T}"/>
        public void DeleteById(Guid id)
        {
            _mongoDatabaseStorageService.WithRecords<T>(x =>
                x.FindOneAndDeleteAsync(Builders<T>.Filter.Eq(IdPropertyName, id), (FindOneAndDeleteOptions<T, T>) null,
                    CancellationToken.None));
        }

        ///<inheritdoc cref="IDatabaseStorageRepository{T}"/>
        public void Delete(Expression<Func<T, bool>> predicate)
        {
            // Removes every record matching the predicate, which the driver translates into a
            // server-side filter.
            MongoDatabaseStorageService.WithRecords<T>(collection => collection.DeleteManyAsync(predicate));
        }

        /// <summary>
        /// Selects a range from the database.
        /// </summary>
        protected IEnumerable<T> SelectRangeInternal(Expression<Func<T,bool>> filterPredicate = null,
                                                                    SortDefinition<T> sortDefinition = null, int? skipCount = null, int? max = null)
        {
            // A null predicate becomes the shared empty filter, which matches every record.
            FilterDefinition<T> query = filterPredicate == null ? EmptyFilter : Builders<T>.Filter.Where(filterPredicate);
            return SelectRangeInternal(query, sortDefinition, skipCount, max);
        }

        /// <summary>
        /// Selects a range from the database.
        /// </summary>
        protected IEnumerable<T> SelectRangeInternal(FilterDefinition<T> filterDefinition = null,
            SortDefinition<T> sortDefinition = null, int? skipCount = null, int? max = null)
        {
            return MongoDatabaseStorageService.WithRecords<T, IEnumerable<T>>(collection =>
            {
                var query =
                    ConstructQuery(collection, filterDefinition, sortDefinition, skipCount, max);
                // Blocks until the whole result is read into a list. A shutdown cancellation or
                // server error surfaces here as an AggregateException.
                return (IEnumerable<T>)query.ToListAsync(CancellationToken).Result;
            });
        }

        /// <summary>
        /// Selects a range of projected items
        /// </summary>
        protected IEnumerable<TResult> SelectRangeInternal<TResult>(Expression<Func<T, TResult>> projection, FilterDefinition<T> filterDefinition = null,
            SortDefinition<T> sortDefinition = null, int? skipCount = null, int? max = null)
        {
            return MongoDatabaseStorageService.WithRecords<T, IEnumerable<TResult>>(collection =>
            {
                var query =
                    ConstructQuery(collection, filterDefinition, sortDefinition, skipCount, max);
                // The projection runs on the already filtered, sorted and paged query, so skip and
                // max count stored records, not projected items.
                return (IEnumerable<TResult>)(query.Project(projection)).ToListAsync(CancellationToken).Result;
            });
        }

        /// <summary>
        /// Counts all the records
        /// </summary>
        protected long CountInternal(FilterDefinition<T> filterDefinition = null)
        {
            // A null filter counts every record through the shared empty filter.
            return filterDefinition == null
                ? _mongoDatabaseStorageService.WithRecords<T, long>(x => x.CountAsync(EmptyFilter, null, CancellationToken).Result)
                : _mongoDatabaseStorageService.WithRecords<T, long>(x => x.CountAsync(filterDefinition, null, CancellationToken).Result);
        }

        /// <summary>
        /// Makes an update of a specific field in the database
        /// </summary>
        protected void Update<TField>(Guid id, Expression<Func<T, TField>> propertySelector, TField value)
        {
            // Sets one field on the record with this id. If no record matches, nothing is written.
            MongoDatabaseStorageService.WithRecords<T>(ec =>
                ec.FindOneAndUpdateAsync(
                    Builders<T>.Filter.Eq(IdPropertyName, id),
                    Builders<T>.Update.Set(propertySelector,value)));
        }

        /// <summary>
        /// Makes an increment on a specific field in the database
        /// </summary>
        protected void Increment(Guid id, Expression<Func<T, int>> propertySelector)
        {
            // Adds 1 to the selected field of the record with this id. If no record matches,
            // nothing is written, because no upsert option is passed.
            MongoDatabaseStorageService.WithRecords<T>(ec =>
                ec.FindOneAndUpdateAsync(
                    Builders<T>.Filter.Eq(IdPropertyName, id),
                    Builders<T>.Update.Inc(propertySelector, 1)));
        }


        /// <summary>
        /// Counts how many records are in the cursor
        /// </summary>
        /// <typeparam name="TElement"></typeparam>
        /// <param name="cursor"></param>
        /// <param name="filter"></param>
        /// <returns></returns>
        protected static long CountFromCursor<TElement>(IAsyncCursor<TElement> cursor, Predicate<TElement> filter = null)
        {
            long count = 0;
            // Wait blocks until the cursor is exhausted. The callback runs once per element, and a
            // null filter counts every element.
            cursor.ForEachAsync(x =>
            {
                if (filter == null || filter(x))
                    count++;
            }).Wait();
            return count;
        }
        
        /// <summary>
        /// Constructs the query based on sort and filter definitions
        /// </summary>
        private IFindFluent<T, T> ConstructQuery(IMongoCollection<T> collection,
            FilterDefinition<T> filterDefinition = null, SortDefinition<T> sortDefinition = null, int? skipCount = null, int? max = null)
        {
            // When no sort is given, the store's DefaultSorting is used; if that is also null, no
            // sort is sent and the result order is left to the database.
            sortDefinition = sortDefinition ?? DefaultSorting;
            
            // A null skip or limit leaves that option unset, so all matching records are returned
            // from the start. Sort, skip and limit are options of one find, so adding Sort
            // afterwards still pages over the sorted order.
            var query = collection.Find(filterDefinition ?? EmptyFilter)
                .Skip(skipCount)
                .Limit(max);
            if (sortDefinition != null)
                query = query.Sort(sortDefinition);
            return query;
        }
    }
}
