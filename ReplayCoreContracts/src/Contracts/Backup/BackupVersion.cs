/*
 * Names the archive format version; One is 0 and V5VmMigrationsSupport is 1, and the serializer
 * writes them by name.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Core.Contracts.Backup.Locations;
using Replay.Core.Contracts.Agents;

namespace Replay.Core.Contracts.Backup
{
    [DataContract(Name = "backupVersion", Namespace = "http://ralridor.com/management/api/2010/05")]
    public enum BackupVersion
    {
        [EnumMember]
        One,

        [EnumMember]
        V5VmMigrationsSupport
    }
}
