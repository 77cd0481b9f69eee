/*
 * Serializable details for scheduled archive jobs: a job name plus the ids of the schedules
 * involved.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Linq;

namespace Replay.Core.Contracts.Events.EventDefinitions.ScheduledArchives
{
    [DataContract(Namespace = "http://replay.com/events")]
    public class ScheduledArchiveEventDetailsInfo : EventDetailsInfo
    {
        public ScheduledArchiveEventDetailsInfo()
        {
            // Objects built with this constructor start with an empty list rather than null.
            ScheduledArchiveIds = new List<Guid>();
        }

        public ScheduledArchiveEventDetailsInfo(string jobName, IEnumerable<Guid> scheduledArchiveIds)
        {
            JobName = jobName;
            // A null sequence becomes an empty list. Otherwise ToList enumerates the sequence now
            // into a new list, so later changes to the caller's collection are not seen; for
            // example, passing two ids yields a two-element list.
            ScheduledArchiveIds = scheduledArchiveIds == null ? new List<Guid>() : scheduledArchiveIds.ToList();
        }

        /// <summary>
        /// The localized kind of the scheduled job: archive or import.
        /// </summary>
        [DataMember]
        public string JobName { get; set; }

        [DataMember]
        public List<Guid> ScheduledArchiveIds { get; set; }
    }
}
