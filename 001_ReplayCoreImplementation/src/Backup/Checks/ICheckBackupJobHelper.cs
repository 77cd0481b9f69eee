/*
 * Declares checks on an archive at a backup location: one limited to chosen targets and a checksum
 * pass, both yielding strings and reporting progress, plus joining such strings into one message
 * and counting volume images.
 */
using System;
using System.Collections.Generic;

using Replay.Core.Contracts.Backup.Checks;
using Replay.Core.Contracts.Backup.Locations;

namespace Replay.Core.Implementation.Backup.Checks
{
    public interface ICheckBackupJobHelper
    {
        IEnumerable<string> CheckBackup(BackupLocation location, CheckBackupTargets checkBackupTargets, System.Threading.CancellationToken cancellationToken, Action progressCallback = null);

        IEnumerable<string> ChecksumCheck(BackupLocation location, System.Threading.CancellationToken cancellationToken, Action<ulong> progressCallback);

        string GetErrorMessage(IEnumerable<string> folderErrors);

        int GetVolumeImagesCount(BackupLocation location);
    }
}
