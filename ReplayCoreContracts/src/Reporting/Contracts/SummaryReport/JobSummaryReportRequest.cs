/*
 * A job summary report request, serialized with the same fields as SummaryReportRequest.
 */
using System;
using System.Runtime.Serialization;

namespace Replay.Reporting.Contracts.SummaryReport
{
    [DataContract(Namespace = "http://replay.com/reporting")]
    public class JobSummaryReportRequest : SummaryReportRequest
    {
    }
}
