/*
 * Turns FilterParameters into a MongoDB driver FilterDefinition over EventRecord documents.
 */
using MongoDB.Driver;

namespace Replay.Core.Implementation.Events
{
    public interface IEventRecordQueryBuilder
    {
        FilterDefinition<EventRecord> CreateFilter(FilterParameters filterParameters);
    }
}
