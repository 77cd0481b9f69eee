/*
 * Turns a path into an index or data file writer over a stream, either a local file opened for
 * append or a writer stream from a cloud provider. The network variants check the token once and
 * then open the path just like a local file. Data writers take their data file id from the file
 * name. Because local files are positioned at their end, a DataFileWriter on an existing file
 * starts counting offsets at the current length, so new records follow the old ones.
 */
namespace Replay.Core.Implementation.Backup.Writer
{
    using System;
    using System.IO;
    using System.Threading;
    using Replay.Common.Contracts.Cloud;
    using Replay.Core.Contracts.Backup;

    /// <summary>
    /// Opens the data and index files of an archive for writing: files of a local folder, of a
    /// network share (reached through its UNC path once the share is connected), or objects of a
    /// cloud container.
    /// </summary>
    public class FileWriterFactory : IFileWriterFactory
    {
        public IDataFileWriter CreateDataWriter(string path)
        {
            return CreateDataWriter(OpenForAppend(path));
        }

        /// <summary>
        /// The token is checked only here, before the file is opened; cancelling later has no
        /// effect on this call.
        /// </summary>
        public IDataFileWriter CreateNetworkDataWriter(string path, TimeSpan networkTimeout, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            return CreateDataWriter(path);
        }

        public IIndexFileWriter<IndexEntry> CreateIndexWriter(string path, BackupVersion backupVersion)
        {
            return new IndexFileWriter(OpenForAppend(path), backupVersion);
        }

        public IIndexFileWriter<IndexEntry> CreateNetworkIndexWriter(string path, BackupVersion backupVersion, TimeSpan networkTimeout,
            CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            return CreateIndexWriter(path, backupVersion);
        }

        public IDataFileWriter CreateCloudDataWriter(string path, ICloudProvider cloudProvider, string containerName,
            CancellationToken token, Action<ulong> progresser)
        {
            // The path serves both as the object name inside the container and as the source of
            // the data file id.
            return new DataFileWriter(cloudProvider.GetWriter(containerName, path, token, progresser), GetDataFileId(path));
        }

        public IIndexFileWriter<IndexEntry> CreateCloudIndexWriter(string path, BackupVersion backupVersion, ICloudProvider cloudProvider,
            string containerName, CancellationToken cancellationToken, Action<ulong> progressCallback)
        {
            return new IndexFileWriter(cloudProvider.GetWriter(containerName, path, cancellationToken, progressCallback), backupVersion);
        }

        /// <summary>
        /// stream.Name is the path the FileStream was opened with, so the id matches the one a
        /// cloud writer gets for the same path.
        /// </summary>
        public IDataFileWriter CreateDataWriter(FileStream stream)
        {
            return new DataFileWriter(stream, GetDataFileId(stream.Name));
        }

        /// <summary>
        /// The id of a data file is its name without the extension.
        /// </summary>
        public static string GetDataFileId(string path)
        {
            // Only the last extension is dropped, so "segment.1.data" gives the id "segment.1".
            return Path.GetFileNameWithoutExtension(path);
        }

        private static FileStream OpenForAppend(string path)
        {
            // A bare file name has no directory part, and CreateDirectory would throw on an empty
            // string, so that case is skipped.
            var directory = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(directory))
            {
                Directory.CreateDirectory(directory);
            }

            // OpenOrCreate keeps existing content, and FileShare.Read lets other readers open the
            // file while blocking other writers.
            var stream = new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.Read);
            // Appending follows from this position: for an existing 1000-byte file, the first
            // record written is located at offset 1000.
            stream.Seek(0, SeekOrigin.End);
            return stream;
        }
    }
}
