/*
 * Flag set of Oracle health problems; Healthy is zero, meaning that no flag is set.
 */
using System;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Metadata.Oracle.Enums
{
    [Flags]
    [DataContract(Name = "oracleHealthStatus", Namespace = "http://ralridor.com/management/api/2010/05")]
    public enum OracleHealthStatus
    {
        [EnumMember]
        Healthy = 0,

        [EnumMember]
        ArchiveLogNotEnabled = 1
    }
}
