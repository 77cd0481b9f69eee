/*
 * A flat data contract row: job and Core ids, display strings, status, times and error text. The
 * data contract serializer reads and writes these fields without any checks.
 */
using System;
using System.Runtime.Serialization;
using Replay.Reporting.Contracts;

namespace Replay.Core.Contracts.Reporting
{
    /// <summary>
    /// One job in a job or failure report.
    /// </summary>
    [DataContract(Namespace = "http://replay.com/reporting")]
    public class ReportItem
    {
        [DataMember]
        public Guid JobId { get; set; }

        [DataMember]
        public Guid CoreId { get; set; }

        [DataMember]
        public string CoreName { get; set; }

        /// <summary>
        /// All agent names travel as one string, not as a list.
        /// </summary>
        [DataMember]
        public string AgentNames { get; set; }

        [DataMember]
        public string JobType { get; set; }

        [DataMember]
        public string JobSummary { get; set; }

        [DataMember]
        public JobStatus JobStatus { get; set; }

        [DataMember]
        public DateTime StartTime { get; set; }

        [DataMember]
        public DateTime EndTime { get; set; }

        [DataMember]
        public string ErrorMessage { get; set; }

        [DataMember]
        public string ErrorDetails { get; set; }
    }
}
