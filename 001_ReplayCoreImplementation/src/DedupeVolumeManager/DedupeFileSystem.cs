/*
 * Adapts a native dedupe file system to IDedupeFileSystem. Most properties read straight through
 * to the native object on each call, so they reflect its current state rather than a snapshot.
 * Mount, Unmount, SetMode and ScanForRpfsFileIds call the native object and turn its native
 * DedupeVolumeManagerException into the contract exception of the same name. That exception
 * carries the native result code, a localized message, the file system device id and the owning
 * volume's id. Only the mount mode is kept locally.
 */
namespace Replay.Core.Implementation.DedupeVolumeManager
{
    using Common.Containers.Implementation.Buffers;
    using Contracts.DedupeVolumeManager;
    using Contracts.Repositories;
	using NativeWrapper.DedupeVolumeManager;
	using System;
	using Replay.Logging;
    using System.Collections.Generic;

    /// <summary>
	/// A file system on a dedupe volume.
	/// </summary>
	public class DedupeFileSystem : IDedupeFileSystem
	{
		/// <summary>
		/// The logger instance.
		/// </summary>
		private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();
        /// <summary>
        /// The owning volume; returned by Volume and used for its VolumeId in error messages.
        /// </summary>
        private DedupeVolume _volume;
		private NativeWrapper.DedupeVolumeManager.DedupeFileSystem _fileSystem;
        /// <summary>
        /// Tracked here, not read from native; it changes only after a successful SetMode.
        /// </summary>
        private FileSystemMountMode _mode;
		
		/// <summary>
		/// Create a new dedupe file system object.
		/// </summary>
		/// <param name="volume">The volume that this file system resides on.</param>
		/// <param name="fileSystem">The native file system object.</param>
		internal DedupeFileSystem(DedupeVolume volume, NativeWrapper.DedupeVolumeManager.DedupeFileSystem fileSystem)
		{
			_volume = volume;
			_fileSystem = fileSystem;
            // Set to ReadWrite whatever the native object's actual state is; MountMode reports
            // this until SetMode succeeds.
            _mode = FileSystemMountMode.ReadWrite;
        }
		
		/// <inheritdoc cref="IDedupeFileSystem.Volume"/>
		public IDedupeVolume Volume
		{
			get
			{
                return _volume;
			}
		}

		/// <inheritdoc cref="IDedupeFileSystem.IsMounted"/>
		public bool IsMounted
		{
			get
			{
				// Read live from native each time; Mount and Unmount use it as their guard.
				return _fileSystem.IsMounted;
			}
		}

        /// <inheritdoc cref="IDedupeFileSystem.Label"/>
        public string Label
        {
            get
            {
                return _fileSystem.Label;
            }
        }
        
		/// <inheritdoc cref="IDedupeFileSystem.Descriptor"/>
		public FileSystemDescriptor Descriptor
		{
			get
			{
				// Converts the native descriptor on every read, so each call yields a fresh
				// FileSystemDescriptor.
				return _fileSystem.Descriptor.ToFileSystemDescriptor();
			}
		}

		/// <inheritdoc cref="IDedupeFileSystem.FileSystemDeviceId"/>
		public ushort FileSystemDeviceId
		{
			get
			{
				return _fileSystem.FileSystemDeviceId;	
			}
		}

		/// <inheritdoc cref="IDedupeFileSystem.TotalSectors"/>
		public ulong TotalSectors
		{
			get
			{
				return _fileSystem.TotalSectors;
			}
		}

		/// <inheritdoc cref="IDedupeFileSystem.TotalRecords"/>
		public ulong TotalRecords
		{
			get
			{
				return _fileSystem.TotalRecords;
			}
		}

		/// <inheritdoc cref="IDedupeFileSystem.Size"/>
		public ulong Size
		{
			get
			{
				return _fileSystem.Size;
			}
		}

		/// <inheritdoc cref="IDedupeFileSystem.AverageRecordSize"/>
		public ulong AverageRecordSize
		{
			get
			{
				return _fileSystem.AverageRecordSize;
			}
		}

		/// <inheritdoc cref="IDedupeFileSystem.SectorSize"/>
		public ulong SectorSize
		{
			get
			{
				return _fileSystem.SectorSize;
			}
		}

		/// <inheritdoc cref="IDedupeFileSystem.Created"/>
		public DateTime Created
		{
			get
			{
				return _fileSystem.Created;
			}
		}

		/// <inheritdoc cref="IDedupeFileSystem.Mounted"/>
		public DateTime Mounted
		{
			get
			{
				return _fileSystem.Mounted;	
			}
		}

		/// <inheritdoc cref="IDedupeFileSystem.Unmounted"/>
		public DateTime Unmounted
		{
			get
			{
				return _fileSystem.Unmounted;
			}
		}

        /// <inheritdoc cref="IDedupeFileSystem.MountMode"/>
        public FileSystemMountMode MountMode {
            get
            {
                return _mode;
            }
        }

        /// <summary>
        /// Gets the stored device id of the file system within the specified directories.
        /// </summary>
        /// <param name="config">The configuration object with specified DataPath and MetadataPath.</param>
        /// <returns>The stored device id of the file system or 0 if the device id does not exist.</returns>
        public static uint GetStoredDeviceId(RepositoryFileConfiguration config)
        {
            // Only the data and metadata paths of the configuration are passed, and no
            // DedupeFileSystem instance is needed.
            return NativeWrapper.DedupeVolumeManager.DedupeFileSystem.GetStoredDeviceId(
                new DfsDescriptor
                {
                    DataPath = config.Specification.DataPath,
                    MetadataPath = config.Specification.MetadataPath
                });
        }

        /// <inheritdoc cref="IDedupeFileSystem.Reformat"/>
        public void Reformat()
		{
			// Logs the record size and sector size in hex and the total size through
			// ByteCount.Format before the native reformat runs.
			_logger.Debug("Reformatting file system {0} with average record size 0x{1:x}, bytes per sector 0x{2:x}, file system size {3}, label {4}",
                _fileSystem.Label, _fileSystem.AverageRecordSize, _fileSystem.SectorSize,
				ByteCount.Format(_fileSystem.Size), _fileSystem.Label);
			_fileSystem.Reformat();
		}

		/// <inheritdoc cref="IDedupeFileSystem.Unmount"/>
		public void Unmount()
		{
			// Unmounting a file system that is not mounted is a no-op, so callers can call this
			// unconditionally.
			if (!IsMounted)
			{
				return;
			}

			try
			{
				_fileSystem.Unmount();
			}
			catch (NativeWrapper.DedupeVolumeManager.DedupeVolumeManagerException ex)
			{
                // Descriptor is re-read here to get the device id for the message; only ex.Result
                // is carried over from the native exception.
                throw new Contracts.DedupeVolumeManager.DedupeVolumeManagerException(ex.Result,
					Replay.Core.Implementation.DedupeVolumeManager.DedupeVolumeManagerLocalization.ErrorUnmountingFileSystemOnVolume,
					Descriptor.FileSystemDeviceId, _volume.Descriptor.VolumeId);
			}
		}

		/// <inheritdoc cref="IDedupeFileSystem.Mount"/>
		public void Mount()
		{
			// Mirror of Unmount: a file system that is already mounted returns without calling
			// native Mount.
			if (IsMounted)
			{
				return;
			}
			
			try
			{
				_fileSystem.Mount();
			}
			catch (NativeWrapper.DedupeVolumeManager.DedupeVolumeManagerException ex)
			{
                throw new Contracts.DedupeVolumeManager.DedupeVolumeManagerException(ex.Result,
					Replay.Core.Implementation.DedupeVolumeManager.DedupeVolumeManagerLocalization.ErrorMountingFileSystemOnVolume,
					Descriptor.FileSystemDeviceId, _volume.Descriptor.VolumeId);
			}
		}

        /// <summary>
        /// _mode is assigned only after the native call returns, so a failed SetMode leaves
        /// MountMode at its previous value; the requested mode is included in the error message.
        /// </summary>
        public void SetMode(FileSystemMountMode mode)
        {
            try
            {
                _fileSystem.SetMode(mode);
            }
            catch (NativeWrapper.DedupeVolumeManager.DedupeVolumeManagerException ex)
            {
                throw new Contracts.DedupeVolumeManager.DedupeVolumeManagerException(ex.Result,
                    Replay.Core.Implementation.DedupeVolumeManager.DedupeVolumeManagerLocalization.ErrorSettingModeOfFileOnVolume,
                    Descriptor.FileSystemDeviceId, _volume.Descriptor.VolumeId, mode);
            }

            _mode = mode;
        }

        /// <summary>
        /// Passes the caller's list straight to the native scan and returns nothing itself; native
        /// errors are rethrown as the contract exception with the device and volume ids.
        /// </summary>
        public void ScanForRpfsFileIds(LinkedList<ulong> rpfsFileIds)
        {
            try
            {
                _fileSystem.ScanForRpfsFileIds(rpfsFileIds);
            }
            catch (NativeWrapper.DedupeVolumeManager.DedupeVolumeManagerException ex)
            {
                throw new Contracts.DedupeVolumeManager.DedupeVolumeManagerException(ex.Result,
                    Replay.Core.Implementation.DedupeVolumeManager.DedupeVolumeManagerLocalization.ErrorSettingModeOfFileOnVolume,
                    Descriptor.FileSystemDeviceId, _volume.Descriptor.VolumeId);
            }
        }
    }
}
