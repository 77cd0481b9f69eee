/*
 * Serializable description of a job summary report's scope: agents, labels, job types and a time
 * range, each left null or default unless set.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Reporting.Contracts.Parameters
{
    /// <summary>
    /// What a job summary report covers, as printed on it.
    /// </summary>
    [DataContract(Namespace = "http://replay.com/reporting")]
    public class JobSummaryReportDataDescription
    {
        [DataMember]
        public IEnumerable<string> AgentNames { get; set; }

        [DataMember]
        public IEnumerable<string> Labels { get; set; }

        [DataMember]
        public IEnumerable<string> JobTypes { get; set; }

        /// <summary>
        /// Nullable, so 'not specified' is carried separately from true or false.
        /// </summary>
        [DataMember]
        public bool? MachineIndependent { get; set; }

        [DataMember]
        public DateTime StartTime { get; set; }

        [DataMember]
        public DateTime EndTime { get; set; }
    }
}
