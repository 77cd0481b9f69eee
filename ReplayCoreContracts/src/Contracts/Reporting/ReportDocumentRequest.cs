using System.Runtime.Serialization;
using Replay.Reporting.Contracts.Parameters;

namespace Replay.Core.Contracts.Reporting
{
    /// <summary>
    /// Asks for a report document of the given kind and format over a period.
    /// </summary>
    [DataContract(Namespace = "http://replay.com/reporting")]
    public class ReportDocumentRequest : ReportDataRequest
    {
        [DataMember]
        public ReportSettings ReportSettings { get; set; }

        [DataMember]
        public ReportFormat DocumentFormat { get; set; }
    }
}
