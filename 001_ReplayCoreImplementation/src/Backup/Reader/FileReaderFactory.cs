/*
 * Opens archive data and index files for reading and wraps each stream in a data or index reader.
 * Local and network paths open as shared read-only file streams, and the network variants first
 * check for cancellation. Cloud objects come from the provider's reader; when that stream cannot
 * seek it is copied whole into a temporary file deleted on close, so the readers can still seek to
 * record offsets.
 */
using System.IO;
using System.Threading;

using Replay.Common.Containers.Contracts.Buffers;
using Replay.Common.Contracts.Cloud;
using Replay.Core.Contracts.Backup;
using Replay.Core.Contracts.DedupeVolumeManager;

namespace Replay.Core.Implementation.Backup.Reader
{
    /// <summary>
    /// Reads the segment stored at a path into the given raw volume image builder, taking a
    /// cancellation token.
    /// </summary>
    public interface IBackupSegmentReaderImplementation : System.IDisposable
    {
        void Read(string path, Contracts.RecoveryPoints.IVolumeImageRawBuilder volumeImageRawBuilder, CancellationToken cancellationToken);
    }

    public interface IDataFileReader : System.IDisposable
    {
        /// <summary>
        /// Overload that also says whether the data file carries record metadata.
        /// </summary>
        void ReadRecord(ulong offset, IBuffer<byte> dataBuffer, uint size, bool dataFileHasMetadata);

        /// <summary>
        /// The form the archive readers call (BackupFilesReaderWriter, BackupFilesReaderRaw): reads size bytes of the
        /// record at the offset into the buffer.
        /// </summary>
        void ReadRecord(ulong offset, IBuffer<byte> dataBuffer, uint size);

        RecordMetadata ReadRecordMetadata(DataFileLocation location);
    }

    public interface IFileReaderFactory
    {
        IDataFileReader CreateDataReader(string path);

        IDataFileReader CreateNetworkDataReader(string path, System.TimeSpan networkTimeout, CancellationToken cancellationToken);

        IDataFileReader CreateDataReader(string path, ICloudProvider cloudProvider, string containerName, CancellationToken cancellationToken,
            string retrievalJobId = null);

        IIndexFileReader<IndexEntry> CreateIndexReader(string path, BackupVersion backupVersion);

        IIndexFileReader<IndexEntry> CreateNetworkIndexReader(string path, BackupVersion backupVersion, System.TimeSpan networkTimeout,
            CancellationToken cancellationToken);

        IIndexFileReader<IndexEntry> CreateIndexReader(string path, ICloudProvider cloudProvider, string containerName,
            BackupVersion backupVersion, CancellationToken cancellationToken);

        IDataFileReader CreateDataReader(FileStream stream);
    }
}

namespace Replay.Core.Implementation.Backup.Reader
{
    using System.IO;

    /// <summary>
    /// Opens the data and index files of an archive for reading: files of a local folder or of a
    /// network share, or objects of a cloud container (kept in a temporary file while read when
    /// the container gives no seekable stream).
    /// </summary>
    public class FileReaderFactory : IFileReaderFactory
    {
        public IDataFileReader CreateDataReader(string path)
        {
            return new DataFileReader(OpenForRead(path));
        }

        /// <summary>
        /// Throws OperationCanceledException if the token is already cancelled, then opens the path
        /// exactly like a local file; the token is not passed on to the reader.
        /// </summary>
        public IDataFileReader CreateNetworkDataReader(string path, System.TimeSpan networkTimeout, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            return CreateDataReader(path);
        }

        /// <summary>
        /// When the provider's stream cannot seek, the whole object is downloaded before the reader
        /// is built, so temporary disk use matches the object size.
        /// </summary>
        public IDataFileReader CreateDataReader(string path, ICloudProvider cloudProvider, string containerName, CancellationToken cancellationToken,
            string retrievalJobId = null)
        {
            return new DataFileReader(Seekable(cloudProvider.GetReader(containerName, path, cancellationToken)));
        }

        public IIndexFileReader<IndexEntry> CreateIndexReader(string path, BackupVersion backupVersion)
        {
            return new IndexFileReader(OpenForRead(path), backupVersion);
        }

        public IIndexFileReader<IndexEntry> CreateNetworkIndexReader(string path, BackupVersion backupVersion, System.TimeSpan networkTimeout,
            CancellationToken cancellationToken)
        {
            // Same single cancellation check as the network data reader, after which the path
            // opens like a local index file.
            cancellationToken.ThrowIfCancellationRequested();
            return CreateIndexReader(path, backupVersion);
        }

        public IIndexFileReader<IndexEntry> CreateIndexReader(string path, ICloudProvider cloudProvider, string containerName,
            BackupVersion backupVersion, CancellationToken cancellationToken)
        {
            return new IndexFileReader(Seekable(cloudProvider.GetReader(containerName, path, cancellationToken)), backupVersion);
        }

        /// <summary>
        /// Wraps the caller's already-open stream as it is, with no change to its share mode or
        /// position.
        /// </summary>
        public IDataFileReader CreateDataReader(FileStream stream)
        {
            return new DataFileReader(stream);
        }

        /// <summary>
        /// FileMode.Open throws if the file does not exist; FileShare.ReadWrite lets other handles
        /// keep reading or writing the file while it is open here.
        /// </summary>
        private static FileStream OpenForRead(string path)
        {
            return new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        }

        /// <summary>
        /// Returns a stream the readers can seek in: the given stream if it already can, otherwise
        /// a temporary copy of its full content.
        /// </summary>
        private static Stream Seekable(Stream stream)
        {
            if (stream.CanSeek)
            {
                return stream;
            }

            // GetTempFileName makes an empty file that FileMode.Create truncates again;
            // DeleteOnClose removes it when the returned stream is disposed, and 81920 is the
            // buffer size in bytes.
            var copy = new FileStream(Path.GetTempFileName(), FileMode.Create, FileAccess.ReadWrite, FileShare.None, 81920, FileOptions.DeleteOnClose);
            // The source is disposed once copied, so only the temporary copy stays open and owned
            // by the returned reader.
            using (stream)
            {
                stream.CopyTo(copy);
            }

            // CopyTo leaves the position at the end of the copy; without rewinding, the first read
            // would find no data.
            copy.Seek(0, SeekOrigin.Begin);
            return copy;
        }
    }
}
