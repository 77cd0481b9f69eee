using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.Serialization;
using Replay.Common.Contracts.Metadata;

namespace Replay.Core.Contracts.StatusSummary
{
    [DataContract(Name = "eventSummary", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class EventSummary
    {
        [DataMember(Name = "eventDetailsInfoType")]
        public string EventDetailsInfoType { get; set; }

        [DataMember(Name = "id")]
        public Guid Id { get; set; }

        [DataMember(Name = "isAlert")]
        public bool IsAlert { get; set; }

        [DataMember(Name = "isPersistent")]
        public bool IsPersistent { get; set; }

        [DataMember(Name = "isToastNotificationEnabled")]
        public bool IsToastNotificationEnabled { get; set; }

        [DataMember(Name = "message")]
        public string Message { get; set; }

        [DataMember(Name = "repeatCount")]
        public int RepeatCount { get; set; }

        [DataMember(Name = "utcTimestamp")]
        public DateTime UtcTimestamp { get; set; }
    }
}
