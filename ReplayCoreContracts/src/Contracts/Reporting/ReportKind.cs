/*
 * Report kinds, serialized by member name, so renaming a member changes the wire form. Each
 * settings type returns one fixed kind.
 */
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Reporting
{
    [DataContract(Namespace = "http://replay.com/reporting")]
    public enum ReportKind
    {
        [EnumMember]
        Job = 0,

        [EnumMember]
        Failure = 1,

        [EnumMember]
        Summary = 2,

        [EnumMember]
        JobSummary = 3,

        [EnumMember]
        Repository = 4,

        [EnumMember]
        Nostalgia = 5
    }
}
