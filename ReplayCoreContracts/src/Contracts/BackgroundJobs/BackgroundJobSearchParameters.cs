/*
 * Filter for querying jobs by agent, job type, status, kind, start-time window and summary text.
 * The constructor sets both flag filters to All, and the two lists are created on first read, so a
 * new instance allows every status and kind flag.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.BackgroundJobs
{
    [DataContract(Namespace = "http://replay.com/backgroundjobs")]
    public class BackgroundJobSearchParameters
    {
        private List<Guid> _agentIds;
        private List<BackgroundJobType> _jobTypes;

        public BackgroundJobSearchParameters()
        {
            JobStatusFlags = JobStatusFlags.All;
            JobKindFlags = BackgroundJobKindFlags.All;
        }

        [DataMember]
        public List<Guid> AgentIds
        {
            // Never returns null: after a null set, or when a deserializer skips the constructor,
            // the next read creates a fresh empty list.
            get { return _agentIds ?? (_agentIds = new List<Guid>()); }
            set { _agentIds = value; }
        }

        [DataMember]
        public List<BackgroundJobType> JobTypes
        {
            get { return _jobTypes ?? (_jobTypes = new List<BackgroundJobType>()); }
            set { _jobTypes = value; }
        }

        [DataMember]
        public JobStatusFlags JobStatusFlags { get; set; }

        [DataMember]
        public BackgroundJobKindFlags JobKindFlags { get; set; }

        /// <summary>
        /// Both are DateTime.MinValue unless set.
        /// </summary>
        [DataMember]
        public DateTime MinStartTime { get; set; }

        [DataMember]
        public DateTime MaxStartTime { get; set; }

        [DataMember]
        public BackgroundJobSearchMethod SummarySearchMethod { get; set; }

        [DataMember]
        public string SummarySearchPattern { get; set; }

        [DataMember]
        public string SummarySearchOptions { get; set; }
    }
}
