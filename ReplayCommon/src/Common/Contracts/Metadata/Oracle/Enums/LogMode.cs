using System;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Metadata.Oracle.Enums
{
    /// <summary>
    /// The log mode of an Oracle database (LOG_MODE of V$DATABASE).
    /// </summary>
    [DataContract(Name = "logMode", Namespace = "http://ralridor.com/management/api/2010/05")]
    public enum LogMode
    {
        [EnumMember]
        Unknown = 0,

        /// <summary>NOARCHIVELOG: filled redo logs are overwritten.</summary>
        [EnumMember]
        NoArchive = 1,

        /// <summary>ARCHIVELOG: filled redo logs are archived.</summary>
        [EnumMember]
        Archive = 2,

        /// <summary>MANUAL: filled redo logs are archived by hand.</summary>
        [EnumMember]
        Manual = 3
    }
}
