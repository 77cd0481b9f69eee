/*
 * Two serialized times bound the period. Nothing here checks that StartTime precedes EndTime or
 * sets their DateTimeKind.
 */
using System;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Reporting
{
    /// <summary>
    /// The period a report covers.
    /// </summary>
    [DataContract(Namespace = "http://replay.com/reporting")]
    public class ReportDataRequest
    {
        [DataMember]
        public DateTime StartTime { get; set; }

        [DataMember]
        public DateTime EndTime { get; set; }
    }
}
