/*
 * Holds one stored event as a MongoDB document: identity, timestamps, text, flags, related ids and
 * event details kept as an XML string. AgentIds carries a single legacy AgentId over when no list
 * is set. EventDetailsInfo is rebuilt from the XML string on every read.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Text;
using System.Xml;
using MongoDB.Bson.Serialization.Attributes;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.Events;
using Replay.Core.Contracts.Events.EventDefinitions;

namespace Replay.Core.Implementation.Events
{
    /// <summary>
    /// Fields in a stored document that this class does not map are skipped on read instead of
    /// failing deserialization.
    /// </summary>
    [BsonIgnoreExtraElementsAttribute(true)]
    public class EventRecord
    {
        /// <summary>
        /// Maps to the document's _id.
        /// </summary>
        [BsonIdAttribute]
        public Guid Id { get; set; }
        public Guid CoreId { get; set; }
        public DateTime UtcTimestamp { get; set; }
        public string Base64Hash { get; set; }
        public string EventTypeName { get; set; }
        public string Message { get; set; }
        public string StackTrace { get; set; }
        public bool IsAlert { get; set; }
        public bool IsToastNotificationEnabled { get; set; }

        private Guid? _agentId;
        
        /// <summary>
        /// Excluded from the BSON map, so this value is kept only in memory; the AgentIds getter is
        /// what turns it into mapped data.
        /// </summary>
        [BsonIgnore]
        [Obsolete("Use AgentIds instead")]
        public Guid? AgentId
        {
            get
            {
                return _agentId;
            }
            set
            {
                _agentId = value;
            }
        }

        private IEnumerable<Guid> _agentIds;

        public IEnumerable<Guid> AgentIds
        {
            get
            {
                // Falls back to the legacy id only when the list is null or empty and AgentId has
                // a value. The built collection is cached, so a later change to AgentId has no
                // effect once it exists. Otherwise the list is returned as it is, which may be
                // null or empty.
                if (_agentIds is null || _agentIds.Any() == false)
                {
                    if(_agentId.HasValue)
                    {
                        _agentIds = new AgentIdsCollection { _agentId.Value };
                    }
                }

                return _agentIds;
            }
            set { _agentIds = value; }
        }

        public Guid? RepositoryId { get; set; }
        public Guid? RemoteSlaveCoreId { get; set; }
        public Guid? RemoteMasterCoreId { get; set; }
        public Guid? JobId { get; set; }

        [BsonIgnore]
        public EventDetailsInfo EventDetailsInfo
        {
            // Deserializes a new object on every read, so changes made to the returned object are
            // lost unless it is assigned back through the setter.
            get
            {
                if (string.IsNullOrEmpty(SerializedEventDetailsInfo))
                    return null;

                using (StringReader sr = new StringReader(SerializedEventDetailsInfo))
                using (XmlTextReader xr = new XmlTextReader(sr) { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null })
                {
                    var dataContractSerializer = new DataContractSerializer(typeof(EventDetailsInfo));
                    return (EventDetailsInfo)dataContractSerializer.ReadObject(xr);
                }
            }
            set
            {
                var sb = new StringBuilder();
                // Writes with the invariant culture and overwrites SerializedEventDetailsInfo,
                // which is the persisted form of the details.
                using (StringWriter sw = new StringWriter(sb, CultureInfo.InvariantCulture))
                using (XmlWriter xw = new XmlTextWriter(sw))
                {
                    new DataContractSerializer(typeof(EventDetailsInfo)).WriteObject(xw, value);
                }
                SerializedEventDetailsInfo = sb.ToString();
            }
        }


        public string SerializedEventDetailsInfo { get; set; }

        public int RepetitionCount { get; set; }

        public bool IsDismissed { get; set; }
        
        public DateTime UtcTimestampFirstOccurrence { get; set; }

        public EventLevel EventLevel { get; set; }
    }
}
