using System.Runtime.Serialization;
using Replay.Core.Contracts.AutoReporting.Destinations;
using Replay.Core.Contracts.Reporting;
using Replay.Core.Contracts.Scheduling;
using Replay.Reporting.Contracts.Parameters;

namespace Replay.Core.Contracts.AutoReporting
{
    /// <summary>
    /// A scheduled report: what it covers, in which format, and where it is delivered.
    /// </summary>
    [DataContract(Namespace = "http://replay.com/autoreporting")]
    public class AutoReportConfiguration : SchedulingConfiguration
    {
        [DataMember]
        public ReportSettings ReportSettings { get; set; }

        [DataMember]
        public ReportFormat ReportFormat { get; set; }

        [DataMember]
        public EmailDestination EmailDestination { get; set; }

        [DataMember]
        public FileDestination FileDestination { get; set; }
    }
}
