/*
 * Exposes the tape backup snapshots and a temporary path, and looks up the backup ids that belong
 * to a backup session id.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Core.Contracts.Backup;
using Replay.Core.Contracts.Backup.Locations;

namespace Replay.Core.Contracts.Tapes
{
    public interface ITapeBackupService
    {
        TapeBackupSnapshotCollection Snapshots { get; }
        string TempPath { get; }
        IEnumerable<string> GetBackupIds(string backupSessionId);
    }
}
