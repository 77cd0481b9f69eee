using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Reporting
{
    /// <summary>
    /// What a report covers; the derived type tells the kind of report.
    /// </summary>
    [DataContract(Namespace = "http://replay.com/reporting")]
    [KnownType(typeof(SummaryReportSettings))]
    [KnownType(typeof(JobSummaryReportSettings))]
    [KnownType(typeof(NostalgiaReportSettings))]
    [KnownType(typeof(RepositoryReportSettings))]
    public abstract class ReportSettings
    {
        public abstract ReportKind ReportKind { get; }
    }
}
