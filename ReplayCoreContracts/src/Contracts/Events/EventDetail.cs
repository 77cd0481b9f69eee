/*
 * A serializable record of one stored event: its id, details, level, message, repeat count,
 * timestamp, flags and type info. Every property is a plain data member, and the class enforces no
 * rules between its fields.
 */
using System;
using System.Runtime.Serialization;
using Replay.Core.Contracts.Events.EventDefinitions;

namespace Replay.Core.Contracts.Events
{
    /// <summary>
    /// One stored event with its details and type.
    /// </summary>
    [DataContract(Namespace = "http://replay.com/events")]
    public class EventDetail
    {
        [DataMember]
        public Guid Id { get; set; }

        [DataMember]
        public EventDetailsInfo Details { get; set; }

        [DataMember]
        public bool Dismissed { get; set; }

        [DataMember]
        public EventLevel Level { get; set; }

        [DataMember]
        public string Message { get; set; }

        /// <summary>
        /// A plain int with no range check here.
        /// </summary>
        [DataMember]
        public int RepeatCount { get; set; }

        /// <summary>
        /// Despite the UTC name, the setter neither converts the DateTime nor checks its Kind.
        /// </summary>
        [DataMember]
        public DateTime UtcTimestamp { get; set; }

        [DataMember]
        public bool IsAlert { get; set; }

        [DataMember]
        public bool IsToastNotificationEnabled { get; set; }

        [DataMember]
        public bool IsPersistent { get; set; }

        [DataMember]
        public EventTypeInfo Type { get; set; }
    }
}
