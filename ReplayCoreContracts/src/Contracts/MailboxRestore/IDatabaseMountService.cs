/*
 * Mounts the volume images that hold a database's files from a recovery point, and dismounts them
 * again. The service is disposable.
 */
using System;
using Replay.Core.Contracts.RecoveryPoints;

namespace Replay.Core.Contracts.MailboxRestore
{
    public interface IDatabaseMountService : IDisposable
    {
        void MountDatabaseVolumeImages(MrDatabase database, IRecoveryPoint recoveryPoint);

        void DismountDatabaseVolumeImages(MrDatabase database);
    }
}
