using System;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using System.Threading.Tasks;

using Replay.Common.Containers.Contracts;
using Replay.Common.Containers.Contracts.Buffers;
using Replay.Core.Contracts.DedupeVolumeManager;
using Replay.Core.Implementation.Repositories.FileAbstraction.Indexes;
using Replay.Logging;

namespace Replay.Core.Implementation.Repositories.FileAbstraction.Data
{
    /// <summary>
    /// Handles writing data to the File Version Repository
    /// Note that an instance of this class is logically tied to an instance of the corresponding <see cref="IFileVersionIndexReader"/> class
    /// </summary>
    public sealed class FileVersionRawDataWriter : IFileVersionRawDataWriter
    {
        /// <summary>
        /// Shared by writes and Dispose. Writes take the read lock and Dispose takes the write
        /// lock, so the index writer is never disposed while an index write is running.
        /// </summary>
        private readonly IDvmRepositoryInternal _repository;
        private readonly ReaderWriterLockSlim _disposedLock = new ReaderWriterLockSlim();
        private IFileVersionIndexWriter _indexWriter;

        /// <summary>
        /// Constructor for the <see cref="FileVersionRawDataWriter"/> class
        /// </summary>
        /// <param name="repository">The repository instance to write to</param>
        /// <param name="indexWriter">The index writer, this object will be disposed when Dispose is called on this object</param>
        public FileVersionRawDataWriter(IDvmRepositoryInternal repository, IFileVersionIndexWriter indexWriter)
        {
            _repository = repository;
            _indexWriter = indexWriter;
        }

        /// <summary>
        /// Writes the supplied record block to the repository
        /// </summary>
        /// <param name="data">Record source data buffer</param>
        /// <param name="blockOffsets">Receives the new offsets associated with each record</param>
        /// <param name="meta">The meta data for the blocks in question; <see cref="RecordMetadata"/> for more information</param>
        /// <param name="recordCount">The number of records to write</param>
        /// <returns>A task representing the value of the async operation</returns>
        public Task StartWrite(IBuffer<byte> data, IBuffer<ulong> blockOffsets, IBuffer<RecordMetadata> meta, uint recordCount)
        {
            // Each record needs one metadata entry and one output offset, so recordCount cannot
            // exceed either buffer.
            if (recordCount > meta.Length || recordCount > blockOffsets.Length)
                throw new ArgumentOutOfRangeException("recordCount", RepositoriesLocalization.NotEnoughDataPassedInToWrite);

            // The record ID buffer comes from the buffer service and holds at most
            // RecordsPerBuffer entries.
            if (recordCount > _repository.BufferService.RecordsPerBuffer)
                throw new ArgumentOutOfRangeException("recordCount", recordCount, RepositoriesLocalization.WriteOperationExceedsMaximumBlockLength);

            IBuffer<ulong> recordIdsBuffer = _repository.BufferService.GetRecordIdsBuffer(typeof(FileVersionDataWriter));
            // Until the continuation is registered, this method owns recordIdsBuffer and releases
            // it on a synchronous failure. After that, the continuation releases it.
            try
            {
                Task<IWriteRawRecordsResult> writeTask = _repository.Volume.StartWriteRawRecords(data, recordIdsBuffer, meta, recordCount, null);

                Task rv = writeTask.ContinueWith(antecedent =>
                {
                    try
                    {
                        // Rethrows a failed volume write before any index entry is written, so
                        // failed records never get offsets. The finally block still releases the
                        // buffers.
                        antecedent.PropagateExceptions();

                        WithIndexWriterDoSafe(() => _indexWriter.WriteIndexBlock(recordIdsBuffer, blockOffsets, recordCount));
                    }
                    finally
                    {
                        // Result is read only when the task did not fault, because reading Result
                        // on a faulted task throws.
                        if (!antecedent.IsFaulted)
                            antecedent.Result.Dispose();
                        recordIdsBuffer.Dispose();
                    }
                }, TaskContinuationOptions.AttachedToParent | TaskContinuationOptions.ExecuteSynchronously);
                return rv;
            }
            catch
            {
                recordIdsBuffer.Dispose();
                throw;
            }
        }

        [SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity", Justification = "I'd rather die")]
        public Task StartWriteKeys<T>(IBuffer<byte> recordKeys, IBuffer<ulong> blockOffsets, IBuffer<T> recordState, Action<ulong, T, int> cacheMissCallback, uint recordCount)
            where T : struct
        {
            // Each record key takes 48 bytes, so a 96-byte key buffer allows at most 2 records.
            if ((recordCount > blockOffsets.Length) || (recordCount > (recordKeys.Length / 48)))
                throw new ArgumentOutOfRangeException("recordCount", RepositoriesLocalization.NotEnoughDataPassedInToWrite);
            if (recordCount > _repository.BufferService.RecordsPerBuffer)
                throw new ArgumentOutOfRangeException("recordCount", recordCount, RepositoriesLocalization.WriteOperationExceedsMaximumBlockLength);

            IBuffer<ulong> recordIdsBuffer = _repository.BufferService.GetRecordIdsBuffer(typeof(FileVersionDataWriter));
            try
            {
                // Looking up the keys in the index could be a time consuming operation, we don't want to block the calling thread for an arbitrary amount of time
                // So we dispatch it into the task scheduler.
                //
                Task writeTask = Task.Factory.StartNew(() =>
                {
                    try
                    {
                        // Fills recordIdsBuffer from recordKeys and must finish before the index block
                        // below is written from that buffer.
                        _repository.IndexService.LookupOrCreateIndexes(
                            cacheMissCallback,
                            _indexWriter,
                            recordCount,
                            recordIdsBuffer,
                            recordKeys,
                            recordState);

                        WithIndexWriterDoSafe(() => _indexWriter.WriteIndexBlock(recordIdsBuffer, blockOffsets, recordCount));
                    }
                    finally
                    {
                        recordIdsBuffer.Dispose();
                    }
                });
                return writeTask;
            }
            catch
            {
                // Covers only a synchronous failure to start the task.
                recordIdsBuffer.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Flushes any aggregated data in the underlying stores
        /// </summary>
        public void Flush()
        {
            // Does nothing once Dispose has run.
            WithIndexWriterDoSafe(() => _indexWriter.Flush());
        }

        /// <summary>
        /// Releases the resources consumed by the instance
        /// </summary>
        [SuppressMessage("Microsoft.Usage", "CA2213:DisposableFieldsShouldBeDisposed", MessageId = "_disposedLock", Justification = "This should survive Dispose call")]
        public void Dispose()
        {
            // Waits for any index write holding the read lock, then clears the writer so later
            // writes and flushes are skipped.
            _disposedLock.EnterWriteLock();
            try
            {
                _indexWriter.Dispose();
                _indexWriter = null;
            }
            finally
            {
                _disposedLock.ExitWriteLock();
            }
        }

        /// <summary>
        /// The action runs only while the index writer is still set. After Dispose it is dropped
        /// without error.
        /// </summary>
        private void WithIndexWriterDoSafe(Action action)
        {
            _disposedLock.EnterReadLock();
            try
            {
                if (_indexWriter != null)
                    action();
            }
            finally
            {
                _disposedLock.ExitReadLock();
            }
        }
    }
}
