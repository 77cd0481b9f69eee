using System;
using System.Runtime.Serialization;

namespace Replay.Reporting.Contracts.SummaryReport
{
    /// <summary>
    /// The data of a job summary report.
    /// </summary>
    [DataContract(Namespace = "http://replay.com/reporting")]
    public class JobSummaryReportItem
    {
        [DataMember]
        public string CoreDisplayName { get; set; }

        [DataMember]
        public AgentJobsSummaryCollection JobSummaryInAgentContext { get; set; }
    }
}
