using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Backup
{
    [DataContract]
    public enum BackupVersion
    {
        [EnumMember]
        One,

        [EnumMember]
        V5VmMigrationsSupport
    }
}
