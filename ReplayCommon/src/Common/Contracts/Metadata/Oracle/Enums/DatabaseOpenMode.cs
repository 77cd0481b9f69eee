using System;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Metadata.Oracle.Enums
{
    /// <summary>
    /// The open mode of an Oracle database (OPEN_MODE of V$DATABASE).
    /// </summary>
    [DataContract(Name = "databaseOpenMode", Namespace = "http://ralridor.com/management/api/2010/05")]
    public enum DatabaseOpenMode
    {
        [EnumMember]
        Unknown = 0,

        /// <summary>MOUNTED: the control file is read, the database is not open.</summary>
        [EnumMember]
        Mounted = 1,

        [EnumMember]
        ReadWrite = 2,

        [EnumMember]
        ReadOnly = 3,

        [EnumMember]
        ReadOnlyWithApply = 4
    }
}
