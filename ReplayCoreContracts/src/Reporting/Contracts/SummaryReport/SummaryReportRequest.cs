using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Replay.Core.Contracts.BackgroundJobs;
using System.Runtime.Serialization;

namespace Replay.Reporting.Contracts.SummaryReport
{
    /// <summary>
    /// Kept in the Core contracts assembly because it names BackgroundJobType.
    /// The machines, repositories, job types and period of a summary report.
    /// </summary>
    [DataContract(Namespace = "http://replay.com/reporting")]
    public class SummaryReportRequest
    {
        public SummaryReportRequest()
        {
            AgentIds = new Collection<Guid>();
            RepositoryIds = new Collection<Guid>();
            JobTypes = new List<BackgroundJobType>();
            IsRequestToMongoDbNeeded = true;
        }

        [DataMember]
        public ICollection<Guid> AgentIds { get; set; }

        [DataMember]
        public IList<Guid> RepositoryIds { get; set; }

        [DataMember]
        public IEnumerable<BackgroundJobType> JobTypes { get; set; }

        [DataMember]
        public DateTime StartTime { get; set; }

        [DataMember]
        public DateTime EndTime { get; set; }

        [DataMember]
        public bool IsRequestToMongoDbNeeded { get; set; }
    }
}
