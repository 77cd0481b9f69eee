using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Events
{
    /// <summary>
    /// An event type as shown to users: its group (namespace), names, level and defaults.
    /// </summary>
    [DataContract(Namespace = "http://replay.com/events")]
    public class EventTypeInfo
    {
        [DataMember]
        public string Group { get; set; }

        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public string TypeName { get; set; }

        [DataMember]
        public EventLevel Level { get; set; }

        [DataMember]
        public EventScope Scope { get; set; }

        [DataMember]
        public string Description { get; set; }

        [DataMember]
        public bool IsPersistent { get; set; }

        [DataMember]
        public bool IsEnabledByDefault { get; set; }
    }
}
