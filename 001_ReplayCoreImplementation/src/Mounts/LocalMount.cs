using Replay.Common.Contracts.Metadata.Storage;
using Replay.Common.Contracts.Mounts;
using Replay.Common.Contracts.VirtualDiskDriver;
using Replay.Common.Contracts.WmiApi;
using Replay.Common.Contracts.WmiApi.Share;
using Replay.Common.Implementation.Utilities;
using Replay.Core.Contracts.Mounts;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Implementation.RecoveryPoints;
using Replay.Core.Implementation.Repositories.FileAbstraction.Indexes;
using Replay.Logging;
using System;
using System.IO;
using System.Linq;
using System.Security.Principal;

namespace Replay.Core.Implementation.Mounts
{
    /// <summary>
    /// Class for exposing single mount point on local file system
    /// </summary>
    public class LocalMount : ILocalMount
    {
        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

        private static readonly object _exclusiveDirectorylock = new object();
        
        private readonly IVirtualDiskDriverMount _mount;
        
        private readonly IWmiWrapperFactory _wmiWrapperFactory;
        
        private readonly IVolumeImage _volumeImage;
        
        private readonly IRecoveryPoint _recoveryPoint;

        private readonly string _networkShareName;

        private readonly IIndexEntriesMapBase _indexEntriesBitmap;

        private bool _dismounted;

        private int _refCount;

        private object _refLock;

        /// <summary>
        /// Local mount constructor
        /// </summary>
        /// <param name="mount">The mount</param>
        /// <param name="volumeImage">The mounted volume image.</param>
        /// <param name="recoveryPoint">The mounted recovery point, required when recovery point was deleted while we are not dismounted</param>
        /// <param name="wmiWrapperFactory">Wmi wrapper service</param>
        /// <param name="indexEntriesBitmap">The index entries map</param>
        public LocalMount(IVirtualDiskDriverMount mount, IVolumeImage volumeImage, IRecoveryPoint recoveryPoint, IWmiWrapperFactory wmiWrapperFactory, IIndexEntriesMapBase indexEntriesBitmap = null)
        {
            _refCount = 0;
            _refLock = new object();
            _mount = mount;
            _volumeImage = volumeImage;
            _recoveryPoint = recoveryPoint;
            _wmiWrapperFactory = wmiWrapperFactory;
            _indexEntriesBitmap = indexEntriesBitmap;

            // A missing mount point, or a root such as "C:\" that has no parent, leaves the share
            // name null.
            if (string.IsNullOrEmpty(mount.MountPoint) || Directory.GetParent(mount.MountPoint) == null)
            {
                return;
            }

            var wmiShare = _wmiWrapperFactory.Create();
            var shares = wmiShare.EnumShares();
            foreach (var share in shares)
            {
                // A share counts as the mount's share when its path equals the mount point's
                // parent folder, ignoring case and outer separators. For example, share "Mounts"
                // on "C:\Mounts" and mount point "C:\Mounts\RP1\" give "Mounts\RP1".
                var sharePath = share.Path.Trim(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                var mountPoint = _mount.MountPoint.Trim(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                var parentDirFullName = Directory.GetParent(mountPoint).FullName;
                if (string.Compare(sharePath, parentDirFullName, StringComparison.OrdinalIgnoreCase) == 0)
                {
                    _networkShareName = Path.Combine(share.Name, Path.GetFileName(mountPoint));
                    break;
                }
            }
        }

        /// <summary>
        /// Gets volume image
        /// </summary>
        /// <value>
        /// The volume image.
        /// </value>
        public IVolumeImage VolumeImage
        {
            get
            {
                return _volumeImage;
            }
        }

        /// <summary>
        /// Gets the mounted volume name
        /// </summary>
        public VolumeName MountedVolume
        {
            get { return _mount.VirtualVolumeName; }
        }

        /// <summary>
        /// Gets the mounted volume display name
        /// </summary>
        public string MountedVolumeDisplayName
        {
            get
            {
                return string.IsNullOrEmpty(_mount.MountPoint) ? MountsLocalization.MountIsDeleted : _mount.MountPoint;
            }
        }

        /// <summary>
        /// Gets the mount type (E.g. local folder) 
        /// </summary>
        public MountType MountType
        {
            get
            {
                // Folder is tested first, so it wins when both flags are set.
                if ((_mount.Flags & MountDeviceFlags.IsEuFolder) == MountDeviceFlags.IsEuFolder)
                {
                    return MountType.Folder;
                }
                if ((_mount.Flags & MountDeviceFlags.IsClassicMount) == MountDeviceFlags.IsClassicMount)
                {
                    return MountType.DriveLetter;
                }
                return MountType.MountPoint;
            }
        }

        /// <summary>
        /// Gets the network share name or null if none exists
        /// </summary>
        public string NetworkShareName
        {
            get
            {
                return _networkShareName;
            }
        }

        /// <summary>
        /// Gets a value indicating whether this instance is dismounted.
        /// </summary>
        /// <value>
        /// 	<c>true</c> if this instance is dismounted; otherwise, <c>false</c>.
        /// </value>
        public bool IsDismounted
        {
            get
            {
                return _dismounted;
            }
        }

        /// <summary>
        /// Gets the local mount info.
        /// </summary>
        /// <returns></returns>
        public LocalMountInfo GetInfo()
        {
            return new LocalMountInfo
            {
                MountedVolume = MountedVolume,
                MountedVolumeDisplayName = MountedVolumeDisplayName,
                MountType = MountType,
                NetworkShareName = NetworkShareName,
                VolumeImageInfo = VolumeImage != null ? VolumeImage.GetSummaryInfo() : null,
                RecoveryPointInfo = _recoveryPoint != null ? _recoveryPoint.GetSummaryInfo() : null
            };
        }

        /// <summary>
        /// Dismounts this instance.
        /// </summary>
        public void Dismount()
        {
            if (_dismounted)
            {
                return;
            }

            lock (_refLock)
            {
                if (_dismounted)
                {
                    return;
                }

                // Mount and Dismount share a counter, and the volume is only released when it
                // reaches zero or below. A LocalMount that was never mounted (count 0) drops to -1
                // and dismounts on the first call.
                _refCount--;
                if (_refCount <= 0)
                {
                    DismountInternal();
                    // This is set only after DismountInternal returns. If it throws, the instance
                    // stays not dismounted, but the count has already been decremented.
                    _dismounted = true;
                }
            }
        }

        /// <summary>
        /// Mounts this instance.
        /// </summary>
        public void Mount()
        {
            lock (_refLock)
            {
                _refCount++;
            }
        }

        /// <summary>
        /// Initializes the mount directory confidently
        /// </summary>
        /// <param name="directoryName">Name of the directory.</param>
        public static void InitializeDirectory(string directoryName)
        {
            // One static lock serialises all mount directory creation and deletion across
            // instances.
            lock (_exclusiveDirectorylock)
            {
                DirectoryHelper.CreateDirectoryConfidently(directoryName);
            }
        }

        /// <summary>
        /// Deletes the mount directory confidently
        /// </summary>
        /// <param name="directoryName">Name of the directory.</param>
        /// <param name="recursive">true to delete sub files and folders as well; otherwise, false</param>
        public static void DeleteDirectory(string directoryName, bool recursive)
        {
            lock (_exclusiveDirectorylock)
            {
                DirectoryHelper.DeleteDirectoryConfidently(directoryName, recursive);
            }
        }

        private void DismountInternal()
        {
            // The path is read before the driver dismount, so cleanup works on the path that was
            // mounted.
            string mountPoint = _mount.MountPoint;
            // A trailing separator is removed because Directory.GetParent("C:\M\RP\") returns
            // "C:\M\RP" itself, not "C:\M".
            if (!string.IsNullOrEmpty(mountPoint) && mountPoint.EndsWith("\\", StringComparison.Ordinal))
            {
                mountPoint = mountPoint.Substring(0, mountPoint.Length - 1);
            }

            _mount.Dismount();

            // Writes are waited for only on folder and cloud mount point types whose image still
            // exists. The image must implement IVolumeImageInternal, otherwise the cast throws.
            if ((MountType.HasFlag(MountType.Folder) || MountType.HasFlag(MountType.CloudMountPoint)) && _volumeImage != null &&
                !((IVolumeImageInternal)_volumeImage).IsDeleted)
            {
                _volumeImage.WaitForWritableDismount();
            }

            CleanDirectories(mountPoint);

            // The index map is released last, after the directories are gone.
            if (_indexEntriesBitmap != null)
            {
                _indexEntriesBitmap.Release();
            }
        }

        private void CleanDirectories(string mountPoint)
        {
            if (string.IsNullOrEmpty(mountPoint) || !Directory.Exists(mountPoint))
            {
                return;
            }

            _logger.Debug("Removing mount directory {0}", mountPoint);
            DeleteDirectory(mountPoint, recursive: true);
            // Cleanup starts at the parent, because the mount folder itself has already been
            // deleted recursively.
            CleanDirectory(Directory.GetParent(mountPoint));
        }

        private void CleanDirectory(DirectoryInfo directory)
        {
            // The parent is captured before this directory can be deleted.
            var parentDirectory = directory.Parent;

            // DeleteDirectory takes the same lock again, which works because Monitor locks are
            // reentrant.
            lock (_exclusiveDirectorylock)
            {
                // The walk up stops at the first directory that is missing or not empty, or at the
                // base mounts path. The base path check is an exact string comparison.
                if (Directory.Exists(directory.FullName) //If exists
                    && !directory.GetDirectories().Any() //And Does not contain sub directories
                    && !directory.GetFiles().Any() //And Does not contain sub files
                    && directory.FullName != LocalMountService.DefaultMountPointBasePath) //And not the base mounts directory
                {
                    _logger.Debug("Parent mount directory is now empty, removing {0}", directory.FullName);
                    if (!string.IsNullOrEmpty(_networkShareName))
                    {
                        var wmiShare = _wmiWrapperFactory.Create();
                        // The share is removed under the first segment of the share name, which is
                        // the parent share, not the per-volume name.
                        var parentShareName = _networkShareName.Split(new[] { '\\' }).First();
                        var shareFolders = wmiShare.EnumShares().Where(x =>
                                                    string.Compare(x.Name, parentShareName, StringComparison.OrdinalIgnoreCase) == 0);
                        foreach (var shareFolder in shareFolders)
                        {
                            wmiShare.DeleteShare(shareFolder.Name);
                        }
                    }
                    DeleteDirectory(directory.FullName, recursive: false);
                }
                else
                {
                    return;
                }
            }
            // The recursion runs outside the lock, so other threads can interleave between levels.
            CleanDirectory(parentDirectory);
        }
    }
}
