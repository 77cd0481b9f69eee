using System.Threading.Tasks;

using Replay.Common.Containers.Contracts;
using Replay.Common.Containers.Contracts.Buffers;
using Replay.Common.Containers.Contracts.Collections;
using Replay.Core.Contracts.DedupeVolumeManager;
using Replay.Core.Contracts.Encryption;
using Replay.Core.Implementation.Repositories.FileAbstraction.Indexes;

namespace Replay.Core.Implementation.Repositories.FileAbstraction.Data
{
    /// <summary>
    /// Combines both read and write functions for a file version
    /// Note that an instance of this class is logically tied to an instance of the corresponding <see cref="IFileVersionIndexReaderWriter"/> class
    /// </summary>
    public sealed class FileVersionDataReaderWriter : IFileVersionDataReaderWriter
    {
        private FileVersionDataReader _reader;
        private FileVersionDataWriter _writer;

        /// <summary>
        /// Constructor for the <see cref="FileVersionDataReaderWriter"/> class
        /// </summary>
        /// <param name="repository">The repository to read and write to</param>
        /// <param name="indexReaderWriter">The underlying index reader/writer for the file version</param>
        /// <param name="encryptionKeyPrivate">The encryption key (if any) to use to en/decrypt configuration and data</param>
        /// <param name="writeModes"><see cref="Modes"/></param>
        public FileVersionDataReaderWriter(IDvmRepositoryInternal repository, IFileVersionIndexReaderWriter indexReaderWriter, EncryptionKeyPrivate encryptionKeyPrivate, Modes writeModes)
        {
            // The reader and the writer both receive the same index object, and each disposes it
            // in its own Dispose.
            _reader = new FileVersionDataReader(repository, indexReaderWriter, encryptionKeyPrivate);
            try
            {
                _writer = new FileVersionDataWriter(repository, indexReaderWriter, encryptionKeyPrivate, writeModes);
            }
            catch
            {
                // If the writer cannot be built, the reader is released here. That also disposes
                // the shared index object and the reader's key.
                _reader.Dispose();
                throw;
            }
        }

        /// <summary>
        /// The maximum block offset within this file version repository
        /// </summary>
        public ulong MaxBlockOffset
        {
            get { return _reader.MaxBlockOffset; }
        }

        /// <summary>
        /// Releases the resources managed by the instance
        /// </summary>
        public void Dispose()
        {
            // The reader is released first, then the writer. Both fields are cleared, so a second
            // call does nothing.
            if (_reader != null)
            {
                _reader.Dispose();
                _reader = null;
            }
            if (_writer != null)
            {
                _writer.Dispose();
                _writer = null;
            }
        }

        public Task StartWrite(IBuffer<byte> data, ulong blockOffset, uint blockLength)
        {
            // Forwards directly, so this throws once Dispose has cleared _writer.
            return _writer.StartWrite(data, blockOffset, blockLength);
        }

        /// <summary>
        /// Flushes any aggregated data in the underlying stores
        /// </summary>
        public void Flush()
        {
            _writer.Flush();
        }

        /// <summary>
        /// Indexes all allocated blocks in the repository instance and creates a bitmap of those indexes
        /// </summary>
        /// <returns>A bitmap of all indexes known to be allocated within the underling file version repository</returns>
        public IBitmap GetAllocatedBlocks()
        {
            return _reader.GetAllocatedBlocks();
        }

        public Task StartRead(IBuffer<byte> dataBuffer, ulong blockOffset, uint blockLength)
        {
            return _reader.StartRead(dataBuffer, blockOffset, blockLength);
        }
    }
}
