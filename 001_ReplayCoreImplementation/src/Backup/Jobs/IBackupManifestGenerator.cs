/*
 * Declares building a backup manifest from volume images, a backup id and version, and a function
 * giving work per agent Guid.
 */
using System;
using System.Collections.Generic;

using Replay.Core.Contracts.Backup;
using Replay.Core.Implementation.RecoveryPoints;

namespace Replay.Core.Implementation.Backup.Jobs
{
    public interface IBackupManifestGenerator
    {
        BackupManifest GenerateManifest(IList<IVolumeImageInternal> images, Guid backupId, BackupVersion backupVersion, Func<Guid, ulong> getPerAgentWork);
    }
}
