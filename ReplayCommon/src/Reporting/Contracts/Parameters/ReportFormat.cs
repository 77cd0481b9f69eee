using System.Runtime.Serialization;

namespace Replay.Reporting.Contracts.Parameters
{
    /// <summary>
    /// The format a report is asked for; the values match <see cref="ReportDocumentFormat"/>.
    /// </summary>
    [DataContract(Namespace = "http://replay.com/reporting")]
    public enum ReportFormat
    {
        [EnumMember]
        Pdf = 0,

        [EnumMember]
        Html = 1,

        [EnumMember]
        Xls = 2,

        [EnumMember]
        Xlsx = 3,

        [EnumMember]
        Csv = 4
    }
}
