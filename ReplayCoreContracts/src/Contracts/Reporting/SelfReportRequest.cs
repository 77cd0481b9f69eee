using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Reporting
{
    /// <summary>
    /// A job or failure report of this core over a period.
    /// </summary>
    [DataContract(Namespace = "http://replay.com/reporting")]
    public class SelfReportRequest : ReportDataRequest
    {
    }
}
