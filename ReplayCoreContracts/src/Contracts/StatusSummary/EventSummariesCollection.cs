/*
 * Wraps List<EventSummary> as a collection data contract so that event summaries serialize as a
 * plain list. The second constructor copies any sequence into it.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.StatusSummary
{
    [CollectionDataContract(Name = "eventSummaries", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class EventSummariesCollection : List<EventSummary>
    {
        public EventSummariesCollection()
        {
        }

        public EventSummariesCollection(IEnumerable<EventSummary> collection)
            : base(collection)
        {
        }
    }
}
