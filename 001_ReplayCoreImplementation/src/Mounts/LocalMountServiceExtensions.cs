/*
 * Adds two mount helpers. One tells whether any roll-forward mount of a recovery point exists for
 * its agent; the other tells whether mount flags mark a cloud mount.
 */
using System.Linq;

using Replay.Common.Contracts.Mounts;
using Replay.Common.Contracts.VirtualDiskDriver;
using Replay.Core.Contracts.Mounts;
using Replay.Core.Contracts.RecoveryPoints;

namespace Replay.Core.Implementation.Mounts
{
    public static class LocalMountServiceExtensions
    {
        /// <summary>
        /// Returns false when the agent has no mounts of this recovery point. Only the RollForward
        /// mount type counts as writing.
        /// </summary>
        public static bool IsRecoveryPointMountedForWriting(this ILocalMountService mountService, IRecoveryPoint recoveryPoint)
        {
            return mountService
                .GetMounts(recoveryPoint.AgentId)
                .Where(x => x.VolumeImage.RecoveryPointId == recoveryPoint.Id)
                .Any(mount => mount.MountType == MountType.RollForward);
        }

        public static bool IsCloudMount(this MountFlags mountFlags)
        {
            // Any one of the three storage-location flags is enough. This matches the test the
            // mount factory uses after adding one of them to cloud images.
            var isCloudMount = (mountFlags & MountFlags.CreateStorageLocationIfNotExist) == MountFlags.CreateStorageLocationIfNotExist
                || (mountFlags & MountFlags.UseCommonVStorLocationParentPath) == MountFlags.UseCommonVStorLocationParentPath
                || (mountFlags & MountFlags.NoStorageLocation) == MountFlags.NoStorageLocation;

            return isCloudMount;
        }
    }
}
