/*
 * A serializable list of event-type groups, used for the sub-groups of a group.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Events
{
    [CollectionDataContract(Namespace = "http://replay.com/events")]
    public class EventTypeGroupInfoCollection : List<EventTypeGroupInfo>
    {
    }
}
