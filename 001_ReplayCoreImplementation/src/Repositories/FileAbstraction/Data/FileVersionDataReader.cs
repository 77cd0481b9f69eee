using System;
using System.Threading.Tasks;
using System.Diagnostics.CodeAnalysis;
using System.Linq;

using Replay.Common.Containers.Contracts;
using Replay.Common.Containers.Contracts.Buffers;
using Replay.Common.Containers.Contracts.Collections;
using Replay.Common.Containers.Implementation.Collections;
using Replay.Core.Contracts.DedupeVolumeManager;
using Replay.Core.Contracts.Encryption;
using Replay.Core.Implementation.DedupeVolumeManager;
using Replay.Core.Implementation.Repositories.FileAbstraction.Indexes;
using Replay.Logging;

namespace Replay.Core.Implementation.Repositories.FileAbstraction.Data
{
    /// <summary>
    /// Handles reading data from the File Version Repository
    /// Note that an instance of this class is logically tied to an instance of the corresponding <see cref="IFileVersionIndexReader"/> class
    /// </summary>
    public sealed class FileVersionDataReader : IFileVersionDataReader
    {
        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();
        private readonly IDvmRepositoryInternal _repository;
        private IFileVersionIndexReader _indexReader;
        private ICryptographicKey _cryptoKey;

        /// <summary>
        /// Constructor for the <see cref="FileVersionDataReader"/> class
        /// </summary>
        /// <param name="repository">The repository this data reader will read off of</param>
        /// <param name="indexReader">The index reader for the file version containing the data, this object will be disposed when Dispose is called on this object</param>
        /// <param name="encryptionKeyPrivate">The encryption key (if any) to use to decrypt configuration and data</param>
        public FileVersionDataReader(IDvmRepositoryInternal repository, IFileVersionIndexReader indexReader, EncryptionKeyPrivate encryptionKeyPrivate)
        {
            _repository = repository;
            _indexReader = indexReader;
            _cryptoKey = null;
            // A native key is created only for an encrypted file version. Otherwise _cryptoKey
            // stays null.
            if (encryptionKeyPrivate != null) _cryptoKey = Dvm.CreateKey(encryptionKeyPrivate.KeyData);
        }

        /// <summary>
        /// The maximum block offset within this file version repository
        /// </summary>
        public ulong MaxBlockOffset
        {
            get { return _indexReader.MaxBlockOffset; }
        }

        /// <summary>
        /// Releases the resources managed by the instance
        /// </summary>
        public void Dispose()
        {
            // Each field is cleared after disposal, so calling Dispose again does nothing.
            if (_indexReader != null)
            {
                _indexReader.Dispose();
                _indexReader = null;
            }
            if (_cryptoKey != null)
            {
                _cryptoKey.Dispose();
                _cryptoKey = null;
            }
        }

        /// <summary>
        /// Starts reading blockLength blocks from blockOffset into the data buffer: the record of each block is looked
        /// up in the index and read (and decrypted with the file version's key) from the volume.
        /// </summary>
        public Task StartRead(IBuffer<byte> dataBuffer, ulong blockOffset, uint blockLength)
        {
            // blockLength counts records and is limited by the size of the record ID buffer, as for writes.
            if (blockLength > _repository.BufferService.RecordsPerBuffer)
                throw new ArgumentOutOfRangeException("blockLength", blockLength, RepositoriesLocalization.ReadOperationExceedsMaximumBlockLength);

            IBuffer<ulong> recordIdsBuffer = _repository.BufferService.GetRecordIdsBuffer(typeof(FileVersionDataReader));
            try
            {
                _indexReader.ReadIndexEntries(blockOffset, blockLength, recordIdsBuffer);
                Task<IReadRecordsResult> readTask = _repository.Volume.StartReadRecords(dataBuffer, recordIdsBuffer, 8192, blockLength, _cryptoKey, recordIdsBuffer);

                return readTask.ContinueWith(antecedent =>
                {
                    var recordIds = (IBuffer<ulong>)antecedent.AsyncState;
                    try
                    {
                        // Rethrows a failed read, wrapped in an AggregateException.
                        IReadRecordsResult result = antecedent.Result;
                        if (result != null) result.Dispose();
                    }
                    finally
                    {
                        recordIds.Dispose();
                    }
                }, TaskContinuationOptions.ExecuteSynchronously);
            }
            catch
            {
                recordIdsBuffer.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Indexes all allocated blocks in the repository instance and creates a bitmap of those indexes
        /// </summary>
        /// <returns>A bitmap of all indexes known to be allocated within the underling file version repository</returns>
        public IBitmap GetAllocatedBlocks()
        {
            // The bitmap is sized MaxBlockOffset + 1 so the highest offset fits. With a maximum of
            // 9 it holds bits 0 to 9.
            var heldValues = new SparseBitmap(_indexReader.MaxBlockOffset + 1);
            _indexReader.ForEachIndexEntry((block, recordId) =>
            {
                // Index entries beyond the bitmap size are ignored instead of throwing.
                if (block < heldValues.Count) heldValues.SetAt(block, true);
            });
            return heldValues;
        }
    }
}
