using System;
using System.Runtime.Serialization;
using Replay.Reporting.Contracts;

namespace Replay.Core.Contracts.BackgroundJobs
{
    /// <summary>
    /// The few fields of a job shown in a list of jobs.
    /// </summary>
    [DataContract(Namespace = "http://replay.com/backgroundjobs")]
    public class BackgroundJobInfoLight
    {
        [DataMember]
        public Guid Id { get; set; }

        [DataMember]
        public string Summary { get; set; }

        [DataMember]
        public JobStatus Status { get; set; }

        [DataMember]
        public DateTime CreationTime { get; set; }

        [DataMember]
        public DateTime StartTime { get; set; }

        [DataMember]
        public DateTime EndTime { get; set; }
    }
}
