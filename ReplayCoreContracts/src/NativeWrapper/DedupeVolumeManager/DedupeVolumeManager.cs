// Stand-in for the native dedupe volume manager engine, which can't be had here.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using Replay.Core.Contracts.DedupeVolumeManager;

namespace Replay.Core.NativeWrapper.DedupeVolumeManager
{
    /// <summary>
    /// The engine's entry: creates and checks file systems and opens volumes over them.
    /// </summary>
    public sealed class DedupeVolumeManager : IDisposable
    {
        /// <summary>
        /// Guards _volumes, so that OpenVolume's check-then-store and Dispose's sweep do not
        /// interleave across threads.
        /// </summary>
        private readonly object _lock = new object();
        /// <summary>
        /// Holds at most one entry per volume id; reopening an id that is no longer Mounted
        /// replaces its entry with the new volume.
        /// </summary>
        private readonly Dictionary<byte, DedupeVolume> _volumes = new Dictionary<byte, DedupeVolume>();

        public uint KeySize
        {
            get { return DedupeVolume.KeyLength; }
        }

        public string DefaultLogDirectory
        {
            // Worked out afresh on each read from the temp folder; SetPerformanceLogging does not
            // fall back to it.
            get { return System.IO.Path.Combine(System.IO.Path.GetTempPath(), "DvmPerformanceLogs"); }
        }

        public bool PerformanceLoggingEnabled { get; private set; }

        public string PerformanceLogDirectory { get; private set; }

        /// <summary>
        /// Keeps the performance-logging settings; the stand-in samples nothing, it only makes the folder.
        /// </summary>
        public void SetPerformanceLogging(bool enabled, string logDirectory, uint samplingIntervalSeconds, uint maxLogFileSizeMegabytes)
        {
            // Only enabling is checked, so disabling with a null folder or zero sizes is accepted
            // and stores that folder as given.
            if (enabled && (string.IsNullOrEmpty(logDirectory) || samplingIntervalSeconds == 0 || maxLogFileSizeMegabytes == 0))
            {
                throw new DedupeVolumeManagerException(ResultCodes.BadInputParameters, "Performance logging needs a folder, an interval and a file size");
            }

            if (enabled)
            {
                // Creates any missing parent folders and does nothing if the folder exists; if it
                // throws, the previous settings stay as they were.
                Directory.CreateDirectory(logDirectory);
            }

            PerformanceLoggingEnabled = enabled;
            PerformanceLogDirectory = logDirectory;
        }

        public void CreateFileSystem(DfsDescriptor descriptor, uint averageBytesPerRecord, uint bytesPerSector, ulong size, ushort fileSystemDeviceId, Guid repositoryId, string label, bool overwrite)
        {
            DedupeFileSystem.Create(descriptor, averageBytesPerRecord, bytesPerSector, size, fileSystemDeviceId, repositoryId, label, overwrite);
        }

        public bool FileSystemExists(DfsDescriptor descriptor)
        {
            // True when a nonzero device id is stored or a header file is found; the header is
            // looked for in MetadataPath, or in DataPath when MetadataPath is null or empty.
            return DedupeFileSystem.GetStoredDeviceId(descriptor) != 0
                || File.Exists(System.IO.Path.Combine(string.IsNullOrEmpty(descriptor.MetadataPath) ? descriptor.DataPath : descriptor.MetadataPath, DedupeFileSystem.HeaderFileName));
        }

        public uint CheckFileSystemValid(DfsDescriptor descriptor)
        {
            return DedupeFileSystem.Check(descriptor);
        }

        public bool IsFileSystemUnmountedCleanly(DfsDescriptor descriptor)
        {
            return DedupeFileSystem.IsClean(descriptor);
        }

        /// <summary>
        /// Reads every record file of the file system, drops those too short to hold a record, and
        /// marks the file system clean.
        /// </summary>
        public void CheckFileSystem(DfsDescriptor descriptor, uint averageBytesPerRecord, uint bytesPerSector, string label, Action<object, double> progressCallback, object state, CancellationToken cancellationToken)
        {
            var fileSystem = new DedupeFileSystem(descriptor);
            // A missing records folder counts as no files: the loop is skipped, the file system is
            // still marked clean and only the final progress of 1.0 is reported.
            var files = Directory.Exists(fileSystem.RecordsPath) ? Directory.GetFiles(fileSystem.RecordsPath, "*.rec") : new string[0];
            for (var index = 0; index < files.Length; index++)
            {
                // Checked before each file, so files deleted before the cancel stay deleted and
                // MarkClean is not reached.
                if (cancellationToken.IsCancellationRequested)
                {
                    throw new DedupeVolumeManagerException(ResultCodes.Cancelled, string.Format(CultureInfo.InvariantCulture, "Check of '{0}' cancelled", descriptor.DataPath));
                }

                // A record file needs at least 4 bytes plus one key; anything shorter is deleted
                // rather than repaired.
                if (new FileInfo(files[index]).Length < 4 + DedupeVolume.KeyLength)
                {
                    File.Delete(files[index]);
                }

                if (progressCallback != null)
                {
                    // Reports the share of files done: with 4 files it gives 0.25, 0.5, 0.75 and
                    // 1.0, and 1.0 is sent once more after MarkClean.
                    progressCallback(state, (double)(index + 1) / files.Length);
                }
            }

            fileSystem.MarkClean();
            if (progressCallback != null)
            {
                progressCallback(state, 1.0);
            }
        }

        public DedupeVolume OpenVolume(VdDescriptor descriptor)
        {
            if (descriptor == null)
            {
                throw new DedupeVolumeManagerException(ResultCodes.BadInputParameters, "No volume descriptor");
            }

            lock (_lock)
            {
                DedupeVolume volume;
                // A second open of the same id is refused only while the volume already held for
                // it is still Mounted.
                if (_volumes.TryGetValue(descriptor.VolumeId, out volume) && volume.Mounted)
                {
                    throw new DedupeVolumeManagerException(ResultCodes.InUse, string.Format(CultureInfo.InvariantCulture, "Volume {0} is open", descriptor.VolumeId));
                }

                volume = new DedupeVolume(descriptor);
                _volumes[descriptor.VolumeId] = volume;
                return volume;
            }
        }

        /// <summary>
        /// The stand-in keeps no cache beside a volume's own index, so there is nothing to clear.
        /// </summary>
        public void ClearCache(byte volumeId)
        {
        }

        public void Dispose()
        {
            lock (_lock)
            {
                // Disposes a copy of the values, so the loop does not enumerate the dictionary
                // while volumes are disposed; the map is emptied afterwards.
                foreach (var volume in _volumes.Values.ToList())
                {
                    volume.Dispose();
                }

                _volumes.Clear();
            }
        }
    }
}
