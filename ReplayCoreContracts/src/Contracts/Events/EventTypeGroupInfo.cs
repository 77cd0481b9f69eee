/*
 * A named node in a tree of event-type groups. Each node holds its child groups and its own event
 * types, and both collections are created on first read.
 */
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Events
{
    /// <summary>
    /// A group of event types (by namespace), with its sub-groups.
    /// </summary>
    [DataContract(Namespace = "http://replay.com/events")]
    public class EventTypeGroupInfo
    {
        private EventTypeGroupInfoCollection _childEventGroups;
        private EventTypeInfoCollection _eventTypes;

        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public EventTypeGroupInfoCollection ChildEventGroups
        {
            // Creates an empty collection on first read, so this getter never returns null. That
            // holds even after null was assigned, or when the deserializer skipped the member and
            // left the field unset.
            get { return _childEventGroups ?? (_childEventGroups = new EventTypeGroupInfoCollection()); }
            set { _childEventGroups = value; }
        }

        [DataMember]
        public EventTypeInfoCollection EventTypes
        {
            get { return _eventTypes ?? (_eventTypes = new EventTypeInfoCollection()); }
            set { _eventTypes = value; }
        }
    }
}
