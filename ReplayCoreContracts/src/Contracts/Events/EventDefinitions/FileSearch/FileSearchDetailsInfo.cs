/*
 * Serializable details for file search events, identifying the search by a single Guid.
 */
using System;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Events.EventDefinitions.FileSearch
{
    [DataContract(Namespace = "http://replay.com/events")]
    public class FileSearchDetailsInfo : EventDetailsInfo
    {
        public FileSearchDetailsInfo()
        {
        }

        public FileSearchDetailsInfo(Guid searchId)
        {
            SearchId = searchId;
            // The same Guid also fills JobId, so the search doubles as the event's job.
            JobId = searchId;
        }

        [DataMember]
        public Guid SearchId { get; set; }
    }
}
