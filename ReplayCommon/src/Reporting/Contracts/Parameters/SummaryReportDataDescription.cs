/*
 * Serializable scope of a summary report: agents, cores, labels and a time range. Unset lists stay
 * null and unset times stay DateTime.MinValue.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Reporting.Contracts.Parameters
{
    /// <summary>
    /// What a summary report covers, as printed on it.
    /// </summary>
    [DataContract(Namespace = "http://replay.com/reporting")]
    public class SummaryReportDataDescription
    {
        [DataMember]
        public IEnumerable<string> AgentNames { get; set; }

        [DataMember]
        public IEnumerable<string> CoreNames { get; set; }

        [DataMember]
        public IEnumerable<string> Labels { get; set; }

        /// <summary>
        /// StartTime and EndTime are plain DateTime values; nothing here enforces their kind or
        /// their order.
        /// </summary>
        [DataMember]
        public DateTime StartTime { get; set; }

        [DataMember]
        public DateTime EndTime { get; set; }
    }
}
