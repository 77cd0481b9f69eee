/*
 * Stores EventRecord documents in MongoDB through the shared storage base. For listing, paging and
 * counting, FilterParameters are turned into a filter by the injected query builder. It also sets
 * one event's dismissed flag and deletes one core's events older than a given time, and registers
 * the BSON class maps when first constructed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using MongoDB.Driver;
using Replay.Core.Implementation.Storage;
using Replay.ServiceHost.Contracts.Services;
using MongoDB.Bson.Serialization;
using Replay.Core.Contracts.Agents;

namespace Replay.Core.Implementation.Events
{
    public sealed class EventsStorageService : MongoStorageServiceBase<EventRecord>, IEventsStorageService
    {
        private readonly IEventRecordQueryBuilder _eventRecordQueryBuilder;

        public EventsStorageService(IMongoDatabaseStorageService databaseStorageService,
                                    IEventRecordQueryBuilder eventRecordQueryBuilder,
                                    IServicesContainer servicesContainer)
            : base(databaseStorageService, servicesContainer)
        {
            _eventRecordQueryBuilder = eventRecordQueryBuilder;

            // Class maps can be registered only once per process, so both registrations are
            // skipped once EventRecord's map exists. AgentIdsCollection is registered first, for
            // the collection type the AgentIds getter can return.
            if (!BsonClassMap.IsClassMapRegistered(typeof(EventRecord)))
            {
                BsonClassMap.RegisterClassMap<AgentIdsCollection>();
                BsonClassMap.RegisterClassMap<EventRecord>(er => er.AutoMap());
            }
        }

        private static readonly SortDefinition<EventRecord> DescSortByUtcTimestamp = Builders<EventRecord>.Sort.Descending(e => e.UtcTimestamp);
        
        protected override SortDefinition<EventRecord> DefaultSorting
        {
            get
            {
                return DescSortByUtcTimestamp;
            }
        }

        public void SetDismissedFlag(Guid eventId, bool dismissed)
        {
            // Updates only the IsDismissed field of the record with this id.
            Update(eventId, (EventRecord e) => e.IsDismissed, dismissed);
        }

        public IEnumerable<EventRecord> GetEvents(FilterParameters filterParameters)
        {
            // Passes no sort, skip or limit, leaving the order and size of the result to the base
            // class.
            return SelectRangeInternal(_eventRecordQueryBuilder.CreateFilter(filterParameters), null, null, null);
        }

        public IEnumerable<EventRecord> GetEventsByPage(FilterParameters filterParameters, int skipCount, int max)
        {
            // Pages newest first. For example, page 3 with 20 per page means skipCount 40 and max
            // 20.
            return SelectRangeInternal(_eventRecordQueryBuilder.CreateFilter(filterParameters), DescSortByUtcTimestamp, skipCount, max);
        }

        public Int64 GetEventsCount(FilterParameters filterParameters)
        {
            return CountInternal(_eventRecordQueryBuilder.CreateFilter(filterParameters));
        }

        public override void DeleteOlderThan(DateTime olderThanUtcTimestamp, Guid coreId)
        {
            // The cutoff is exclusive, and only records of the given core are deleted.
            Delete(er => er.UtcTimestamp < olderThanUtcTimestamp && er.CoreId == coreId);
        }
    }
}
