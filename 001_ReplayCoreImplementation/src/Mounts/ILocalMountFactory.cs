/*
 * Declares four ways to mount an IVolumeImage from a start epoch. Each takes mount flags, a drive
 * letter, a security provider, a progress callback and a cancellation token, and returns an
 * ILocalMount.
 */
using Replay.Common.Contracts;
using Replay.Common.Contracts.VirtualDiskDriver;
using Replay.Core.Contracts.Mounts;
using Replay.Core.Contracts.RecoveryPoints;
using System.Net;
using System.Threading;

namespace Replay.Core.Implementation.Mounts
{
    public interface ILocalMountFactory
    {
        ILocalMount MountLocal(IVolumeImage imageToMount, uint startEpochNumber, MountFlags mountFlags, string driveLetter, string securityProvider, ProgressCallback progressCallback, CancellationToken cancellationToken);

        /// <summary>
        /// Differs from MountLocal only by taking the IPAddress of a replay server first.
        /// </summary>
        ILocalMount Mount(IPAddress replayServerAddress, IVolumeImage imageToMount, uint startEpochNumber, MountFlags mountFlags, string driveLetter, string securityProvider, ProgressCallback progressCallback, CancellationToken cancellationToken);

        /// <summary>
        /// The WithTimeout variants take exactly the same parameters as their plain counterparts
        /// and have no timeout argument of their own.
        /// </summary>
        ILocalMount MountLocalWithTimeout(IVolumeImage imageToMount, uint startEpochNumber, MountFlags mountFlags, string driveLetter, string securityProvider, ProgressCallback progressCallback, CancellationToken cancellationToken);

        ILocalMount MountWithTimeout(IPAddress replayServerAddress, IVolumeImage imageToMount, uint startEpochNumber, MountFlags mountFlags, string driveLetter, string securityProvider, ProgressCallback progressCallback, CancellationToken cancellationToken);
    }
}
