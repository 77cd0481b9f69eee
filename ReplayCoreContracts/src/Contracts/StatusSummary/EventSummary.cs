/*
 * Describes one Core event for status views as a serializable record. It holds an id, a message, a
 * level, a UTC time, a repeat count, several display flags, and a details object with a type
 * string beside it.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.Serialization;
using Replay.Common.Contracts.Metadata;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.Agents.Configuration;
using Replay.Core.Contracts.Transfer;
using Replay.Core.Contracts.Replication.Status;
using Replay.Core.Contracts.Replication;
using Replay.Core.Contracts.Repositories;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Contracts.Rollup;
using Replay.Core.Contracts.Settings;
using Replay.Common.Contracts.Metadata.Storage;
using Replay.Common.Contracts.Metadata.Network;
using Replay.Common.Contracts.Metadata.Cluster;
using Replay.Common.Contracts.CollectionDataContracts;
using Replay.Common.Contracts.Repositories;
using WCFClientBase;

namespace Replay.Core.Contracts.StatusSummary
{
    [DataContract(Name = "eventSummary", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class EventSummary
    {
        /// <summary>
        /// Carried as a plain string separate from EventDetailsInfo; nothing here checks that the
        /// two agree.
        /// </summary>
        [DataMember(Name = "eventDetailsInfoType")]
        public string EventDetailsInfoType { get; set; }

        /// <summary>
        /// Defaults to Guid.Empty if never set, and serializes like any other value.
        /// </summary>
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

        /// <summary>
        /// A signed int with no range enforced here, so nothing keeps it from being negative.
        /// </summary>
        [DataMember(Name = "repeatCount")]
        public int RepeatCount { get; set; }

        /// <summary>
        /// The name promises UTC, but a DateTime carries its own Kind and nothing here converts or
        /// checks it, so producers must set UTC values.
        /// </summary>
        [DataMember(Name = "utcTimestamp")]
        public DateTime UtcTimestamp { get; set; }

        [DataMember(Name = "level")]
        public Replay.Core.Contracts.Events.EventLevel Level { get; set; }

        [DataMember(Name = "eventDetailsInfo")]
        public Replay.Core.Contracts.Events.EventDefinitions.EventDetailsInfo EventDetailsInfo { get; set; }
    }
}
