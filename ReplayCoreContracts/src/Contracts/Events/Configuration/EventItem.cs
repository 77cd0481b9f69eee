using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Events.Configuration
{
    /// <summary>
    /// An event type enabled in a notification group, by the full name of its class.
    /// </summary>
    [DataContract(Namespace = "http://replay.com/events/configuration")]
    public class EventItem
    {
        [DataMember]
        public string Event { get; set; }
    }
}
