/*
 * Wraps the native dedupe volume manager. File-system calls convert the Core descriptor to the
 * native one and rethrow native failures as the Core's DedupeVolumeManagerException with a
 * localized message. Mounted volumes are cached by their one-byte id under a lock: Mount reuses a
 * cached volume or opens a new one. Dispose stops further mounts, unmounts and disposes every
 * cached volume, and disposes the native manager last. Performance-log settings are kept here as
 * well as pushed to the engine, so the getter reports what was last applied.
 */
namespace Replay.Core.Implementation.DedupeVolumeManager
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;
    using System.Threading;
    using System.Threading.Tasks;
    using Contracts.DedupeVolumeManager;
    using Replay.Logging;
    using DedupeVolumeManagerException = Replay.Core.Contracts.DedupeVolumeManager.DedupeVolumeManagerException;
    using NativeDedupeVolumeManager = Replay.Core.NativeWrapper.DedupeVolumeManager.DedupeVolumeManager;
    using NativeDedupeVolumeManagerException = Replay.Core.NativeWrapper.DedupeVolumeManager.DedupeVolumeManagerException;

    /// <summary>
    /// The Core's side of the dedupe engine: creates and checks file systems, mounts each dedupe
    /// volume once and hands out the same volume to every repository object that mounts it, and
    /// passes the performance-log settings on to the engine.
    /// </summary>
    public sealed class DedupeVolumeManager : IDedupeVolumeManager
    {
        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

        private readonly NativeDedupeVolumeManager _native;
        /// <summary>
        /// Keyed by the byte volume id, so at most 256 volumes are cached at a time; it is guarded
        /// by _volumesLock together with _disposed.
        /// </summary>
        private readonly Dictionary<byte, DedupeVolume> _volumes = new Dictionary<byte, DedupeVolume>();
        private readonly object _volumesLock = new object();
        /// <summary>
        /// The settings last passed to the engine. They start as the defaults, which the
        /// constructor stores without calling the engine.
        /// </summary>
        private DvmPerformanceLoggingSettings _performanceLoggingSettings;
        private bool _disposed;

        public DedupeVolumeManager()
        {
            _native = new NativeDedupeVolumeManager();
            _performanceLoggingSettings = DefaultPerformanceLoggingSettings;
        }

        public uint KeySize
        {
            get { return _native.KeySize; }
        }

        /// <summary>
        /// Off, sampled every minute, written to the engine's own log folder, 100 MB per file.
        /// </summary>
        public DvmPerformanceLoggingSettings DefaultPerformanceLoggingSettings
        {
            // A fresh object is built on each call, so changing it touches neither the stored
            // settings nor the engine.
            get
            {
                return new DvmPerformanceLoggingSettings
                {
                    Enabled = false,
                    LogDirectory = _native.DefaultLogDirectory,
                    SamplingIntervalSeconds = 60,
                    MaxLogFileSizeMegabytes = 100
                };
            }
        }

        public DvmPerformanceLoggingSettings PerformanceLoggingSettings
        {
            // Returns a new instance built from the stored settings rather than the stored object
            // itself.
            get { return new DvmPerformanceLoggingSettings(_performanceLoggingSettings); }

            set
            {
                // Null restores the defaults. The engine is told first and the field is set only
                // after that call returns, so a failing native call leaves the reported settings
                // unchanged.
                var settings = new DvmPerformanceLoggingSettings(value ?? DefaultPerformanceLoggingSettings);
                _native.SetPerformanceLogging(settings.Enabled, settings.LogDirectory, settings.SamplingIntervalSeconds, settings.MaxLogFileSizeMegabytes);
                _performanceLoggingSettings = settings;
                _logger.Info("DVM performance logging is {0}", settings.Enabled ? "on" : "off");
            }
        }

        public void CreateFileSystem(
            FileSystemDescriptor descriptor,
            uint averageBytesPerRecord,
            uint bytesPerSector,
            ulong size,
            ushort fileSystemDeviceId,
            Guid repositoryId,
            string label,
            bool overwrite)
        {
            _logger.Info("Creating file system {0} of {1} bytes in '{2}' (metadata in '{3}')", fileSystemDeviceId, size, descriptor.DataPath, descriptor.MetadataPath);
            try
            {
                _native.CreateFileSystem(descriptor.ToDfsDescriptor(), averageBytesPerRecord, bytesPerSector, size, fileSystemDeviceId, repositoryId, label, overwrite);
            }
            catch (NativeDedupeVolumeManagerException ex)
            {
                // Only native exceptions are translated: the native result code is kept and the
                // data path goes into the message.
                throw new DedupeVolumeManagerException(ex.Result, DedupeVolumeManagerLocalization.ErrorCreatingFileSystem, descriptor.DataPath);
            }
        }

        public bool FileSystemExists(FileSystemDescriptor descriptor)
        {
            try
            {
                return _native.FileSystemExists(descriptor.ToDfsDescriptor());
            }
            catch (NativeDedupeVolumeManagerException ex)
            {
                throw new DedupeVolumeManagerException(ex.Result, DedupeVolumeManagerLocalization.CheckingFileSystemExistsException, descriptor.FileSystemDeviceId, descriptor.RepositoryId, descriptor.DataPath);
            }
        }

        public FileSystemCheckResults CheckFileSystemValid(FileSystemDescriptor descriptor)
        {
            try
            {
                // The native check result is cast straight to the Core's FileSystemCheckResults,
                // so the two enums' values must correspond.
                return (FileSystemCheckResults)_native.CheckFileSystemValid(descriptor.ToDfsDescriptor());
            }
            catch (NativeDedupeVolumeManagerException ex)
            {
                throw new DedupeVolumeManagerException(ex.Result, DedupeVolumeManagerLocalization.CheckingFileSystemValidException, descriptor.FileSystemDeviceId, descriptor.RepositoryId, descriptor.DataPath);
            }
        }

        public bool IsFileSystemUnmountedCleanly(FileSystemDescriptor descriptor)
        {
            try
            {
                return _native.IsFileSystemUnmountedCleanly(descriptor.ToDfsDescriptor());
            }
            catch (NativeDedupeVolumeManagerException ex)
            {
                throw new DedupeVolumeManagerException(ex.Result, DedupeVolumeManagerLocalization.CheckingFileSystemValidException, descriptor.FileSystemDeviceId, descriptor.RepositoryId, descriptor.DataPath);
            }
        }

        /// <summary>
        /// Checks and repairs a file system in the background, reporting the done fraction.
        /// </summary>
        public Task StartFileSystemCheck(
            FileSystemDescriptor descriptor,
            uint averageBytesPerRecord,
            uint bytesPerSector,
            string label,
            CancellationToken cancellationToken,
            Action<object, double> progressCallback,
            object state)
        {
            // The descriptor is converted before the task starts, so a bad descriptor throws here,
            // on the caller's thread, rather than faulting the task.
            var dfsDescriptor = descriptor.ToDfsDescriptor();
            // The token also goes to StartNew, so a token cancelled before the task is scheduled
            // keeps the check from starting at all. Inside the task, the token is handed to the
            // native check together with the progress callback and state.
            return Task.Factory.StartNew(
                () =>
                {
                    try
                    {
                        _native.CheckFileSystem(dfsDescriptor, averageBytesPerRecord, bytesPerSector, label, progressCallback, state, cancellationToken);
                        _logger.Info("File system check of '{0}' finished", descriptor.DataPath);
                    }
                    catch (NativeDedupeVolumeManagerException ex)
                    {
                        // Thrown inside the task, so the caller sees it as the task's fault rather
                        // than as an exception from StartFileSystemCheck.
                        throw new DedupeVolumeManagerException(ex.Result, DedupeVolumeManagerLocalization.ErrorCheckingFileSystem, descriptor.DataPath);
                    }
                },
                cancellationToken);
        }

        /// <summary>
        /// The mounted volume with the descriptor's id; it is opened and mounted on first use.
        /// </summary>
        [SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope", Justification = "The manager keeps the volume")]
        public IDedupeVolume Mount(VolumeDescriptor descriptor)
        {
            if (descriptor == null)
            {
                throw new ArgumentNullException("descriptor");
            }

            // One lock covers the disposed check, the lookup and the insert, so two threads
            // mounting the same id cannot open the volume twice.
            lock (_volumesLock)
            {
                if (_disposed)
                {
                    throw new ObjectDisposedException(GetType().Name);
                }

                DedupeVolume volume;
                // A cached volume whose native handle is null is reopened and replaces the cached
                // entry. For example, mounting id 3 twice opens it once and returns the same
                // object both times.
                if (!_volumes.TryGetValue(descriptor.VolumeId, out volume) || volume.NativeDedupeVolume == null)
                {
                    try
                    {
                        volume = new DedupeVolume(descriptor, _native.OpenVolume(descriptor.ToVdDescriptor()));
                    }
                    catch (NativeDedupeVolumeManagerException ex)
                    {
                        throw new DedupeVolumeManagerException(ex.Result, DedupeVolumeManagerLocalization.ErrorMountingVolume, descriptor.VolumeId);
                    }

                    _volumes[descriptor.VolumeId] = volume;
                }

                // Mount is called on every request, including for a volume reused from the cache.
                volume.Mount();
                return volume;
            }
        }

        public ICryptographicKey CreateKey(byte[] keyData)
        {
            // The key data goes to the native key, and the result is wrapped in the Core's
            // CryptographicKey.
            return new CryptographicKey(new NativeWrapper.DedupeVolumeManager.CryptographicKey(keyData));
        }

        public void ClearCache(byte volumeId)
        {
            try
            {
                _native.ClearCache(volumeId);
            }
            catch (NativeDedupeVolumeManagerException ex)
            {
                throw new DedupeVolumeManagerException(ex.Result, DedupeVolumeManagerLocalization.ErrorClearingCacheEntriesForVolume, (ulong)ex.Result);
            }
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Every volume gets its chance to unmount")]
        public void Dispose()
        {
            List<DedupeVolume> volumes;
            lock (_volumesLock)
            {
                // A second Dispose returns at once.
                if (_disposed)
                {
                    return;
                }

                _disposed = true;
                // The volumes are copied and the cache cleared under the lock, then unmounted
                // outside it. Because _disposed is already set, a Mount that comes in meanwhile
                // throws ObjectDisposedException.
                volumes = new List<DedupeVolume>(_volumes.Values);
                _volumes.Clear();
            }

            foreach (var volume in volumes)
            {
                // Each volume is unmounted and disposed in its own try, so one failure is logged
                // and the rest still get unmounted.
                try
                {
                    volume.Unmount();
                    volume.Dispose();
                }
                catch (Exception ex)
                {
                    _logger.ErrorException(ex, "Unable to unmount dedupe volume {0}", volume.Descriptor.VolumeId);
                }
            }

            // The native manager is disposed only after every cached volume has been handled.
            _native.Dispose();
        }
    }
}
