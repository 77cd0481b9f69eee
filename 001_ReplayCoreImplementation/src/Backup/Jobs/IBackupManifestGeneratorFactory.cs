/*
 * Declares creating a manifest generator for a backup job request and core id.
 */
using System;

using Replay.Core.Contracts.Backup;

namespace Replay.Core.Implementation.Backup.Jobs
{
    public interface IBackupManifestGeneratorFactory
    {
        IBackupManifestGenerator Create(BackupJobRequest request, Guid coreId);
    }
}
