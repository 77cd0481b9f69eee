using System.IO;
using System.Threading;

using Replay.Common.Containers.Contracts.Buffers;
using Replay.Common.Contracts.Cloud;
using Replay.Core.Contracts.Backup;
using Replay.Core.Contracts.DedupeVolumeManager;

namespace Replay.Core.Implementation.Backup.Reader
{
    /// <summary>
    /// Reads a backup segment at a path into a volume image builder, honoring cancellation.
    /// </summary>
    public interface IBackupSegmentReaderImplementation : System.IDisposable
    {
        void Read(string path, Contracts.RecoveryPoints.IVolumeImageRawBuilder volumeImageRawBuilder, CancellationToken cancellationToken);
    }

    public interface IDataFileReader : System.IDisposable
    {
        /// <summary>
        /// dataFileHasMetadata tells the reader whether the record at the offset carries metadata
        /// alongside the data.
        /// </summary>
        void ReadRecord(ulong offset, IBuffer<byte> dataBuffer, uint size, bool dataFileHasMetadata);

        /// <summary>
        /// The form the archive readers call (BackupFilesReaderWriter, BackupFilesReaderRaw): reads size bytes of the
        /// record at the offset into the buffer.
        /// </summary>
        void ReadRecord(ulong offset, IBuffer<byte> dataBuffer, uint size);

        RecordMetadata ReadRecordMetadata(DataFileLocation location);
    }

    /// <summary>
    /// Builds readers for data and index files from local paths, network shares, cloud containers
    /// or an open stream.
    /// </summary>
    public interface IFileReaderFactory
    {
        IDataFileReader CreateDataReader(string path);

        /// <summary>
        /// Network readers take a timeout and a cancellation token so a stalled share does not
        /// block forever.
        /// </summary>
        IDataFileReader CreateNetworkDataReader(string path, System.TimeSpan networkTimeout, CancellationToken cancellationToken);

        /// <summary>
        /// retrievalJobId defaults to null; it is passed on to the cloud provider when reading
        /// archived data.
        /// </summary>
        IDataFileReader CreateDataReader(string path, ICloudProvider cloudProvider, string containerName, CancellationToken cancellationToken,
            string retrievalJobId = null);

        /// <summary>
        /// Index readers need the backup version because the entry layout depends on it.
        /// </summary>
        IIndexFileReader<IndexEntry> CreateIndexReader(string path, BackupVersion backupVersion);

        IIndexFileReader<IndexEntry> CreateNetworkIndexReader(string path, BackupVersion backupVersion, System.TimeSpan networkTimeout,
            CancellationToken cancellationToken);

        IIndexFileReader<IndexEntry> CreateIndexReader(string path, ICloudProvider cloudProvider, string containerName,
            BackupVersion backupVersion, CancellationToken cancellationToken);

        IDataFileReader CreateDataReader(FileStream stream);
    }
}
