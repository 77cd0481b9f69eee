/*
 * Pairs a session id with the backup manifest stored for that session; neither has a default, so
 * both stay null until set.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Core.Contracts.Backup;
using Replay.Core.Contracts.Backup.Locations;

namespace Replay.Core.Contracts.Tapes
{
    [DataContract(Name = "tapeBackupSnapshot", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class TapeBackupSnapshot
    {
        [DataMember(Name = "sessionId")]
        public string SessionId { get; set; }

        [DataMember(Name = "backupMetadata")]
        public BackupManifest BackupMetadata { get; set; }
    }
}
