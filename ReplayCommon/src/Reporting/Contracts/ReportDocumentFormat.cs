/*
 * Format of a rendered ReportDocument. Its numbers equal ReportFormat's, so a cast between the two
 * keeps the format.
 */
using System.Runtime.Serialization;

namespace Replay.Reporting.Contracts
{
    [DataContract(Namespace = "http://replay.com/reporting")]
    public enum ReportDocumentFormat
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
