using System.Runtime.Serialization;

namespace Replay.Reporting.Contracts
{
    /// <summary>
    /// A rendered report: its bytes and their format.
    /// </summary>
    [DataContract(Namespace = "http://replay.com/reporting")]
    public class ReportDocument
    {
        [DataMember]
        public byte[] Content { get; set; }

        [DataMember]
        public ReportDocumentFormat Format { get; set; }
    }
}
