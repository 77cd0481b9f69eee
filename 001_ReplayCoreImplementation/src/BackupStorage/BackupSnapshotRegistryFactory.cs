/*
 * Builds one BackupSnapshotRegistry per backup repository by joining the given repository with the
 * helper, encryption key service and snapshot factory held since construction.
 */
using Replay.Common.Ioc;
using Replay.Core.Contracts.BackupStorage;
using Replay.Core.Contracts.Encryption;
using Replay.Core.Implementation.Backup;

namespace Replay.Core.Implementation.BackupStorage
{
    public class BackupSnapshotRegistryFactory : IBackupSnapshotRegistryFactory
    {
        private readonly IBackupHelper _backupHelper;
        private readonly IEncryptionKeyService _encryptionKeyService;
        private readonly IBackupBasedVolumeSnapshotFactory _backupBasedVolumeSnapshotFactory;

        public BackupSnapshotRegistryFactory(IBackupHelper backupHelper, IEncryptionKeyService encryptionKeyService, IBackupBasedVolumeSnapshotFactory backupBasedVolumeSnapshotFactory)
        {
            _backupHelper = backupHelper;
            _encryptionKeyService = encryptionKeyService;
            _backupBasedVolumeSnapshotFactory = backupBasedVolumeSnapshotFactory;
        }

        /// <summary>
        /// Each call returns a new registry that has loaded nothing and that this factory keeps no
        /// reference to, so the caller must call Load on it and dispose it.
        /// </summary>
        public IBackupSnapshotRegistry Create(IBackupRepository repository)
        {
            return new BackupSnapshotRegistry(repository, _backupHelper, _encryptionKeyService, _backupBasedVolumeSnapshotFactory);
        }
    }
}
