/*
 * A summary report over the agents and labels of its base; it adds only the fixed Summary kind.
 */
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Reporting
{
    [DataContract(Namespace = "http://replay.com/reporting")]
    public class SummaryReportSettings : AgentsReportSettings
    {
        public override ReportKind ReportKind
        {
            get { return ReportKind.Summary; }
        }
    }
}
