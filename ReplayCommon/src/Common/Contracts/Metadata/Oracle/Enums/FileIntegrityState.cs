/*
 * Records the outcome of the last integrity check of an Oracle data file; NotChecked (0) is the
 * default.
 */
using System;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Metadata.Oracle.Enums
{
    [DataContract(Name = "fileIntegrityState", Namespace = "http://ralridor.com/management/api/2010/05")]
    public enum FileIntegrityState
    {
        [EnumMember]
        NotChecked,

        [EnumMember]
        Passed,

        [EnumMember]
        Failed
    }
}
