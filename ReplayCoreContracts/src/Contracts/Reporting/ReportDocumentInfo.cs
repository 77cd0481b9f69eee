using System;
using System.Runtime.Serialization;
using Replay.Reporting.Contracts;

namespace Replay.Core.Contracts.Reporting
{
    /// <summary>
    /// What is known of a report made in the background: its id, request and state.
    /// </summary>
    [DataContract(Namespace = "http://replay.com/reporting")]
    public class ReportDocumentInfo
    {
        [DataMember]
        public Guid Id { get; set; }

        [DataMember]
        public ReportDocumentRequest Request { get; set; }

        [DataMember]
        public ReportDocumentFormat Format { get; set; }

        [DataMember]
        public DateTime CreationTime { get; set; }

        [DataMember]
        public bool IsReady { get; set; }

        [DataMember]
        public WCFClientBase.ServerError Error { get; set; }
    }
}
