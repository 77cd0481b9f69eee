/*
 * Contract for the dedupe engine. Callers create, test and check file systems by descriptor, then
 * mount a VolumeDescriptor to get an IDedupeVolume for record work. Keys for encrypted records
 * come from CreateKey and are passed to the volume's record calls.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace Replay.Core.Contracts.DedupeVolumeManager
{
    /// <summary>
    /// The dedupe engine: creates and checks file systems, mounts volumes and loads encryption keys.
    /// </summary>
    public interface IDedupeVolumeManager : IDisposable
    {
        /// <summary>
        /// Size in bytes of the dedupe key of one record.
        /// </summary>
        uint KeySize { get; }

        DvmPerformanceLoggingSettings PerformanceLoggingSettings { get; set; }

        DvmPerformanceLoggingSettings DefaultPerformanceLoggingSettings { get; }

            void CreateFileSystem(
            FileSystemDescriptor descriptor,
            uint averageBytesPerRecord,
            uint bytesPerSector,
            ulong size,
            ushort fileSystemDeviceId,
            Guid repositoryId,
            string label,
            bool overwrite);

        bool FileSystemExists(FileSystemDescriptor descriptor);

        /// <summary>
        /// Returns flags that can combine; InvalidHeader | NotUnmountedCleanly is 6, and Valid, 0,
        /// means nothing was found.
        /// </summary>
        FileSystemCheckResults CheckFileSystemValid(FileSystemDescriptor descriptor);

        bool IsFileSystemUnmountedCleanly(FileSystemDescriptor descriptor);

        /// <summary>
        /// Runs as a task that the token can cancel, and reports progress through the callback.
        /// </summary>
        Task StartFileSystemCheck(
            FileSystemDescriptor descriptor,
            uint averageBytesPerRecord,
            uint bytesPerSector,
            string label,
            CancellationToken cancellationToken,
            Action<object, double> progressCallback,
            object state);

        IDedupeVolume Mount(VolumeDescriptor descriptor);

            void ClearCache(byte volumeId);

        /// <summary>
        /// The returned key is IDisposable.
        /// </summary>
        ICryptographicKey CreateKey(byte[] keyData);
    }
}
