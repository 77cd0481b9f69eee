/*
 * Marks where an archive comes from; with no explicit values Recent is 0 and Legacy is 1, and the
 * serializer writes them by name.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Core.Contracts.Backup.Locations;
using Replay.Core.Contracts.Agents;

namespace Replay.Core.Contracts.Backup
{
    [DataContract(Name = "backupOrigin", Namespace = "http://ralridor.com/management/api/2010/05")]
    public enum BackupOrigin
    {
        [EnumMember]
        Recent,

        [EnumMember]
        Legacy
    }
}
