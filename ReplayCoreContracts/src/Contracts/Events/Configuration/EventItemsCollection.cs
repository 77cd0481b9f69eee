/*
 * A list of event items that serializes as a data-contract collection. The second constructor
 * copies the given sequence into the new list.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Events.Configuration
{
    [CollectionDataContract(Namespace = "http://replay.com/events/configuration")]
    public class EventItemsCollection : List<EventItem>
    {
        public EventItemsCollection()
        {
        }

        public EventItemsCollection(IEnumerable<EventItem> collection)
            : base(collection)
        {
        }
    }
}
