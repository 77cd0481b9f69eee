/*
 * Declares a factory that builds the writer for one backup segment from the job request, its
 * manifest, fixed core information, a disk layout helper, a cancellation token and two data block
 * caches.
 */
using System.Threading;

using Replay.Core.Contracts.Backup;
using Replay.Core.Contracts.DedupeVolumeManager;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Implementation.BackupStorage;
using Replay.Core.Implementation.RecoveryPoints;

namespace Replay.Core.Implementation.Backup.Writer
{
    public interface IBackupSegmentWriterFactory
    {
        IBackupSegmentWriter CreateSegmentWriter(
            BackupJobRequest request,
            CancellationToken token,
            BackupManifest manifest,
            FixedCoreInformation coreInfo,
            IDiskLayoutHelper layoutHelper,
            IDataBlockCache cache,
            IDataBlockCache backupCache);
    }
}
