using System;
using System.Threading.Tasks;

using Replay.Common.Containers.Contracts;
using Replay.Common.Containers.Contracts.Buffers;
using Replay.Core.Contracts.DedupeVolumeManager;
using Replay.Core.Implementation.DedupeVolumeManager;
using Replay.Core.Implementation.Repositories.FileAbstraction.Indexes;
using Replay.Logging;

namespace Replay.Core.Implementation.Repositories.FileAbstraction.Data
{
    /// <summary>
    /// Handles writing data to the File Version Repository
    /// Note that an instance of this class is logically tied to an instance of the corresponding <see cref="IFileVersionIndexReader"/> class
    /// </summary>
    public sealed class FileVersionDataWriter : IFileVersionDataWriter
    {
        private readonly IDvmRepositoryInternal _repository;
        private readonly Modes _writeModes;
        private IFileVersionIndexWriter _indexWriter;
        private ICryptographicKey _cryptoKey;

        /// <summary>
        /// Constructor for the <see cref="FileVersionDataWriter"/> class
        /// </summary>
        /// <param name="repository">The repository instance to write to</param>
        /// <param name="indexWriter">The index writer, this object will be disposed when Dispose is called on this object</param>
        /// <param name="encryptionKeyPrivate">The DVM encryption key to use to encrypt data, or <value>null</value> for unencrypted</param>
        /// <param name="writeModes"><see cref="Modes"/></param>
        public FileVersionDataWriter(IDvmRepositoryInternal repository, IFileVersionIndexWriter indexWriter, Contracts.Encryption.EncryptionKeyPrivate encryptionKeyPrivate, Modes writeModes)
        {
            _repository = repository;
            _indexWriter = indexWriter;
            _writeModes = writeModes;
            _cryptoKey = null;
            if (encryptionKeyPrivate != null) _cryptoKey = Dvm.CreateKey(encryptionKeyPrivate.KeyData);
        }

        /// <summary>
        /// Releases the resources consumed by the instance
        /// </summary>
        public void Dispose()
        {
            if (_indexWriter != null)
            {
                _indexWriter.Dispose();
                _indexWriter = null;
            }
            if (_cryptoKey != null)
            {
                _cryptoKey.Dispose();
                _cryptoKey = null;
            }
        }

        /// <summary>
        /// Writes the supplied block to the repository
        /// </summary>
        /// <param name="data">Block source data buffer</param>
        /// <param name="blockOffset">Offset of the record in the repository file version</param>
        /// <param name="blockLength">Length of the block in the repository file version</param>
        /// <returns>A Task representing the value of the async operation</returns>
        public Task StartWrite(IBuffer<byte> data, ulong blockOffset, uint blockLength)
        {
            // blockLength counts records and is limited by the size of the record ID buffer.
            if (blockLength > _repository.BufferService.RecordsPerBuffer)
                throw new ArgumentOutOfRangeException("blockLength", blockLength, RepositoriesLocalization.WriteOperationExceedsMaximumBlockLength);

            IBuffer<ulong> recordIdsBuffer = _repository.BufferService.GetRecordIdsBuffer(typeof(FileVersionDataWriter));
            try
            {
                // recordIdsBuffer is also passed as the task state, which the continuation reads
                // back as AsyncState.
                Task<IWriteRecordsResult> writeTask = _repository.Volume.StartWriteRecords(data, recordIdsBuffer, _writeModes, 8192, blockLength, _cryptoKey, recordIdsBuffer);

                var rv = writeTask.ContinueWith(antecedent =>
                {
                    // From here the continuation owns recordIds. It disposes them on failure,
                    // hands them to the index writer, or disposes them if the writer was already
                    // disposed.
                    var recordIds = (IBuffer<ulong>)antecedent.AsyncState;
                    try
                    {
                        try
                        {
                            // This triggers an async exception if one is wrapped in antecedent
                            antecedent.Wait();
                        }
                        catch (Exception)
                        {
                            recordIds.Dispose();
                            throw;
                        }

                        if (_indexWriter != null)
                            // This is all combined into one operation because handling the exceptions introduced by doing this 
                            // any other way is really unjustifiably onerous
                            _indexWriter.StartWriteIndexEntries(blockOffset, blockLength, recordIds);
                        else
                            recordIds.Dispose();
                    }
                    finally
                    {
                        // The data buffer is always released here, so the caller must not reuse it
                        // after StartWrite.
                        data.Dispose();
                        IWriteRecordsResult result = antecedent.Result;
                        if (result != null) result.Dispose();
                    }
                }, TaskContinuationOptions.LongRunning);
                return rv;
            }
            catch
            {
                // Covers only synchronous failures before the continuation takes over the buffer.
                recordIdsBuffer.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Flushes any aggregated data in the underlying stores
        /// </summary>
        public void Flush()
        {
            _indexWriter.Flush();
        }
    }
}
