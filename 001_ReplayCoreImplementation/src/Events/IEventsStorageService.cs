/*
 * Extends the EventRecord storage repository with filtered reads, paged reads, counting, and
 * setting an event's dismissed flag.
 */
using Replay.Core.Implementation.Storage;
using System;
using System.Collections.Generic;

namespace Replay.Core.Implementation.Events
{
    public interface IEventsStorageService : IDatabaseStorageRepository<EventRecord>
    {
        void SetDismissedFlag(Guid eventId, bool dismissed);
        IEnumerable<EventRecord> GetEvents(FilterParameters filterParameters);
        IEnumerable<EventRecord> GetEventsByPage(FilterParameters filterParameters, int skipCount, int max);
        /// <summary>
        /// The count is returned as long, so totals beyond the int range still fit.
        /// </summary>
        long GetEventsCount(FilterParameters filterParameters);
    }
}
