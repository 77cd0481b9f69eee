/*
 * Rebuilds the index file of a volume image stored in a DVM repository and swaps it in, and the
 * work can resume after a stop. Do reads the old index's (block offset, record id) pairs, reads
 * each batch of raw records, flags their metadata and writes them into a new index file. This runs
 * as a three-stage pipeline of long-running tasks joined by bounded queues that recycle a fixed
 * pool of buffer entries. Progress, including the new file id and the last block offset written,
 * is reported through a callback after each step, so a later run given that progress object
 * resumes instead of restarting. Interrupt and Cancel both stop the pipeline, but only Cancel also
 * deletes the partial index and marks the job canceled.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using Replay.Common.Containers.Contracts.Buffers;
using Replay.Core.Contracts.Buffers;
using Replay.Core.Contracts.DedupeVolumeManager;
using Replay.Core.Contracts.Repositories;
using Replay.Core.Implementation.RecoveryPoints.ImplementationDependent.Dvm;
using Replay.Core.Implementation.Repositories;
using Replay.Core.Implementation.Repositories.FileAbstraction.Data;
using Replay.Core.Implementation.Repositories.FileAbstraction.Indexes;
using Replay.Logging;

namespace Replay.Core.Implementation.RecoveryPoints.RepositoryOptimization {
    public class VolumeImageIndexRebuilder : IVolumeImageIndexRebuilder
    {
        /// <summary>
        /// Sets both the size of the buffer-entry pool and the capacity of each pipeline queue, so
        /// at most 64 batches exist at once.
        /// </summary>
        private const uint MaxWriteQueueLength = 64;
        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

        /// <summary>
        /// Throws InvalidOperationException unless the image's snapshot is a
        /// DvmBasedVolumeSnapshot. The progress object is kept by reference and mutated in place,
        /// and every change is reported through writeProgressCallback.
        /// </summary>
        public VolumeImageIndexRebuilder(IVolumeImageInternal volumeImage,
                                          VolumeImageIndexRebuildingProgressInfo progressInfo,
                                          Action<VolumeImageIndexRebuildingProgressInfo> writeProgressCallback,
                                          IRepositoriesProvider repositoriesProvider) {
            // A fresh id is generated for each rebuilder instance and is not stored in the
            // progress info.
            Id = System.Guid.NewGuid();
            _cancellationTokenSource = new CancellationTokenSource();
            _writeProgressCallback = writeProgressCallback;
            _volumeImage = volumeImage;

            var dvmSnapshot = _volumeImage.VolumeSnapshot as DvmBasedVolumeSnapshot;
            if (dvmSnapshot == null) {
                throw new InvalidOperationException(string.Format(System.Globalization.CultureInfo.InvariantCulture,
                                                                  "Failed to initiate rebuilding of index file for volume image '{0}' since it is not in DVM repository",
                                                                  _volumeImage.DisplayName));
            }

            _fileVersion = dvmSnapshot.FileVersion;
            _progressInfo = progressInfo;

            _repository = repositoriesProvider.AllRepositories[_volumeImage.RepositoryId] as IDvmRepositoryInternal;
            _fileVersionIndexManager = _repository.FileVersionIndexManager;
        }

        public Guid Id {
            get;
            private set;
        }

        /// <summary>
        /// Returns the remaining work from the progress info. The writer stage lowers it by 8192
        /// per record, and it is set to zero once copying completes.
        /// </summary>
        public ulong TotalWork {
            get {
                return (ulong)_progressInfo.TotalWork;
            }
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "This should not throw")]
        public void Do(Action<ulong> progress) {
            // Progress that is already finished or canceled makes Do return immediately, so a
            // completed job is not run again.
            if (_progressInfo.Finished || _progressInfo.Canceled) return;
            try {
                // An InvalidOperationException from the lock is treated as the image having been
                // deleted. The job is then recorded as canceled with no new index and no remaining
                // work.
                _volumeImage.LockForIndexReplacing();
            }
            catch (InvalidOperationException) {
                _logger.Warn("Volume image '{0}' was deleted so we are not going to perform index replacing for it", _volumeImage.DisplayName);

                _progressInfo.Canceled = true;
                _progressInfo.NewIndexFileId = 0;
                _progressInfo.TotalWork = 0;

                WriteProgressInfo();
                return;
            }
            
            try {
                // Captured before replacement so the old index can be deleted after the new one is
                // installed.
                var currentIndexFile = _fileVersion.Specification.IndexRpfsFileId;

                // A positive TotalWork means copying is unfinished. Zero skips straight to
                // replacement, which is how a run whose copy completed but whose swap did not
                // picks up again.
                if (_progressInfo.TotalWork > 0) {
                    var newIndexCreated = false;

                    // A zero NewIndexFileId means no new index exists yet. The new id is reported
                    // at once, so a resumed run writes into the same file.
                    if (_progressInfo.NewIndexFileId == 0) {
                        var newIndexFile = _fileVersionIndexManager.CreateIndexFile(_fileVersion.Specification);
                        _progressInfo.NewIndexFileId = newIndexFile;
                        WriteProgressInfo();
                        newIndexCreated = true;
                    }

                    // The second argument is true only when the file was created by an earlier run
                    // rather than just now.
                    var writer = _fileVersionIndexManager.OpenIndexForWrite(_progressInfo.NewIndexFileId, !newIndexCreated);

                    using (var dataWriter = _repository.FileVersionDataFactory.CreateRawWriter(writer) as IFileVersionRawDataWriter) {
                        using (var reader = ((IFileVersion)_fileVersion).OpenForRawRead()) {
                            WriteDataToNewIndexFile(dataWriter, reader, progress);
                        }
                        // The writer is flushed before progress records completion, so completion
                        // is never reported ahead of the written data.
                        dataWriter.Flush();
                    }

                    // long.MaxValue marks the copy as complete. This is distinct from
                    // long.MinValue (nothing copied yet) and from a real block offset (the resume
                    // point).
                    _progressInfo.OffsetInOriginalIndexFile = long.MaxValue;
                    _progressInfo.TotalWork = 0;
                    WriteProgressInfo();                    
                }

                if (_progressInfo.NewIndexFileId != 0) {
                    // Replacement is tried synchronously first. If that fails, it is queued, Do
                    // returns with the image still locked, and the callback releases the lock
                    // later.
                    var replaceSucceeded = TryReplaceIndexFileImmediately(_progressInfo.NewIndexFileId);

                    if (!replaceSucceeded) {
                        // The callback runs outside Do's try block, so its own catch logs
                        // failures. When succeded is false, progress is left with the new index id
                        // and zero work and only the lock is released, so a later run retries the
                        // replacement with the same file.
                        EnqueueIndexReplacingWithCallback(_progressInfo.NewIndexFileId, delegate(bool succeded) {
                            try {
                                ulong oldIndexFile = 0;

                                if (succeded) {
                                    _fileVersion.SetDeduplicated();
                                    _progressInfo.Finished = true;

                                    oldIndexFile = currentIndexFile;
                                    _progressInfo.NewIndexFileId = 0;

                                    WriteProgressInfo();
                                }
                                
                                // The old index is deleted only after progress has dropped the new
                                // id and the lock has been released.
                                _volumeImage.UnlockAfterIndexReplacing();

                                if (oldIndexFile != 0) {
                                    DeleteIndexFile(oldIndexFile);
                                }
                            }
                            catch (Exception ex) {
                                _logger.ErrorException(ex, "Failed to execute index replacing callback for volume image '{0}'", _volumeImage.DisplayName);
                            }
                        });
                    }
                    else {
                        // On immediate success, progress is marked finished and reported before
                        // the old index file is deleted.
                        _fileVersion.SetDeduplicated();
                        _progressInfo.NewIndexFileId = 0;
                        _progressInfo.Finished = true;

                        WriteProgressInfo();
                        _volumeImage.UnlockAfterIndexReplacing();
                        DeleteIndexFile(currentIndexFile);
                    }
                }
            }
            catch (OperationCanceledException) {
                // Both kinds of stop unlock the image. A Cancel (_cancel set) deletes the partial
                // index, marks the job canceled and rethrows. An Interrupt keeps NewIndexFileId
                // and the resume offset and raises RepositoryOptimizationInterruptedException
                // instead.
                _volumeImage.UnlockAfterIndexReplacing();

                if (_cancel) {
                    if (_progressInfo.NewIndexFileId != 0)
                        DeleteIndexFile(_progressInfo.NewIndexFileId);
                    _progressInfo.Canceled = true;
                    WriteProgressInfo();
                    throw;
                }
                else {
                    throw new RepositoryOptimizationInterruptedException(string.Format(CultureInfo.CurrentCulture,
                                                                                       RecoveryPointsLocalization.VolumeImageIndexRebuildingInterrupted,
                                                                                       _volumeImage.DisplayName));
                }
            }
            catch (Exception ex) {
                // On any other failure the exception is logged and rethrown. When a new index
                // exists, it is first deleted and the job is marked canceled, so it is not
                // resumed.
                _volumeImage.UnlockAfterIndexReplacing();
                _logger.ErrorException(ex, "Index rebuilding process failed for volume image '{0}'", _volumeImage.DisplayName);
                if (_progressInfo.NewIndexFileId != 0) {
                    DeleteIndexFile(_progressInfo.NewIndexFileId);
                    _progressInfo.NewIndexFileId = 0;
                    _progressInfo.Canceled = true;
                    WriteProgressInfo();
                }
                throw;
            }
        }

        /// <summary>
        /// Stops the pipeline but keeps the progress info intact, so the job can resume later.
        /// </summary>
        public void Interrupt() {
            _cancellationTokenSource.Cancel();
        }

        public void Cancel() {
            // The flag is set before signaling so that Do's cancellation handler sees it and
            // discards the partial index.
            _cancel = true;
            _cancellationTokenSource.Cancel();
        }

        public void Dispose() {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Disposes only the token source; the image, repository and file version are not disposed
        /// here.
        /// </summary>
        protected virtual void Dispose(bool disposing) {
            if (disposing) {
                if (!_disposed) {
                    _cancellationTokenSource.Dispose();
                    _disposed = true;
                }
            }
        }

        /// <summary>
        /// Every progress change goes through here, and the callback receives the same mutable
        /// object each time.
        /// </summary>
        private void WriteProgressInfo() {
            _writeProgressCallback(_progressInfo);
        }

        private bool TryReplaceIndexFileImmediately(ulong newIndexFileId) {
            return _volumeImage.TryReplaceIndexFile(newIndexFileId);
        }

        private void EnqueueIndexReplacingWithCallback(ulong newIndexFileId, Action<bool> callback) {
            _volumeImage.EnqueueIndexReplacingWithCallback(newIndexFileId, callback);
        }

        [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling", Justification = "Appleared after migration to latest CA")]
        [SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope", Justification = "Memory leaks are funny")]
        [SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity", Justification = "No one but me should be able to support this code")]
        private void WriteDataToNewIndexFile(IFileVersionRawDataWriter dataWriter, IFileVersionRawReader fileVersionReader, Action<ulong> progress) {
            var initialQueue = new BlockingCollection<QueueEntry>((int)MaxWriteQueueLength);
            // Pre-fills the pool. Its capacity equals the entry count, so returning an entry never
            // blocks.
            for (var i = 0u; i < MaxWriteQueueLength; i++) {
                initialQueue.Add(new QueueEntry(_repository.BufferService));
            }

            var readQueue = new BlockingCollection<QueueEntry>((int)MaxWriteQueueLength);
            var writeQueue = new BlockingCollection<QueueEntry>((int)MaxWriteQueueLength);

            // Reads data and attaches
            var runTask = new Task(() => {
                // long.MinValue means a fresh start. Otherwise entries are skipped until the one
                // whose block offset equals the saved value, and that entry is copied again. For
                // example, with saved offset 500 and index offsets 100, 300, 500, 700, copying
                // restarts at 500. If no offset matches, nothing is copied.
                var startRead = _progressInfo.OffsetInOriginalIndexFile != long.MinValue;
                QueueEntry entry = null;

                try {
                    foreach (var t in fileVersionReader.GetIndexEntries()) {
                        _cancellationTokenSource.Token.ThrowIfCancellationRequested();

                        if (startRead) {
                            if (t.Item1 != (ulong)_progressInfo.OffsetInOriginalIndexFile) continue;
                            startRead = false;
                        }

                        if (entry == null) {
                            // Blocks until the writer returns an entry to the pool, which keeps
                            // the reading pace tied to the writer's pace.
                            entry = initialQueue.Take(_cancellationTokenSource.Token);
                            entry.EntriesInBuffer = 0;
                        }

                        // here we fill buffers directly to avoid overhead on allocation (from c5 collections) and 
                        //  other stuff which is required to read
                        entry.BlockBuffer.Block[entry.EntriesInBuffer] = t.Item1;
                        entry.RecordBuffer.Block[entry.EntriesInBuffer] = t.Item2;
                        entry.LastBlockOffset = t.Item1;

                        // A full batch is handed to the read stage. If RecordsPerBuffer were 4,
                        // the fourth pair would send the entry on and the fifth would take a fresh
                        // entry from the pool.
                        if (++entry.EntriesInBuffer == _repository.BufferService.RecordsPerBuffer) {
                            readQueue.Add(entry, _cancellationTokenSource.Token);
                            entry = null;
                        }
                    }

                    if (entry != null) { // the rest is less than RecordsPerBuffer
                        readQueue.Add(entry, _cancellationTokenSource.Token);
                        entry = null;
                    }
                }
                catch {
                    if (entry != null) 
                        entry.Dispose(); // the entry is being processed by reader apperantly so we should dispose it manually
                    // Completing the pool and cancelling the token wakes any stage blocked on a
                    // queue.
                    initialQueue.CompleteAdding();
                    _cancellationTokenSource.Cancel();
                    throw;
                }
                finally {
                    // readQueue is completed whether this stage finished or failed, so the read
                    // stage's loop always ends.
                    readQueue.CompleteAdding();
                }
            }, _cancellationTokenSource.Token, TaskCreationOptions.LongRunning);

            var receiveTask = new Task(() => {
                // Runs until readQueue is completed and drained, or until the token is cancelled.
                foreach (var entry in readQueue.GetConsumingEnumerable(_cancellationTokenSource.Token)) {
                    try {
                        _cancellationTokenSource.Token.ThrowIfCancellationRequested();

                        // Fills the entry's data and metadata buffers for its record ids. Waiting
                        // here keeps one read in flight at a time.
                        var t2 = fileVersionReader.StartReadRawRecords(entry.DataBuffer, entry.RecordBuffer, entry.RecordMetadataBuffer, entry.EntriesInBuffer);
                        t2.Wait();

                        // reading change of state and adding it to queue to next process
                        const uint annotateDeletedFlag = 0x01000000u;
                        // ORs annotateDeletedFlag into TrueSizeAndMode for each filled slot. Only
                        // the first EntriesInBuffer slots hold valid records.
                        for (var i = 0; i < entry.EntriesInBuffer; i++) {
                            entry.RecordMetadataBuffer.Block[i].TrueSizeAndMode |= annotateDeletedFlag;
                        }

                        writeQueue.Add(entry, _cancellationTokenSource.Token);
                    }
                    catch {
                        if (entry != null)
                            entry.Dispose(); // the entry is being processed by writer apperantly so we should dispose it manually
                        readQueue.CompleteAdding();
                        _cancellationTokenSource.Cancel();
                        throw;
                    }
                }

                // Reached only when readQueue ends normally. On failure the exception skips this
                // line, and the writer stops through the cancelled token instead.
                writeQueue.CompleteAdding();
            }, _cancellationTokenSource.Token, TaskCreationOptions.LongRunning);

            var writeTask = new Task(() => {                
                foreach (var entry in writeQueue.GetConsumingEnumerable(_cancellationTokenSource.Token)) {
                    try {
                        _cancellationTokenSource.Token.ThrowIfCancellationRequested();

                        // Records are written at their original block offsets from BlockBuffer,
                        // carrying the metadata flagged in the previous stage.
                        var t3 = dataWriter.StartWrite(entry.DataBuffer, entry.BlockBuffer, entry.RecordMetadataBuffer, entry.EntriesInBuffer);
                        t3.Wait();
                        dataWriter.Flush();

                        // Progress counts 8192 per record: a batch of 100 records reports 819200
                        // and lowers TotalWork by the same amount. The saved offset is the batch's
                        // last block offset, which a resumed run uses as its starting point.
                        var offsetProcessed = entry.EntriesInBuffer * 8192u;
                        _progressInfo.OffsetInOriginalIndexFile = (long)entry.LastBlockOffset;
                        _progressInfo.TotalWork -= entry.EntriesInBuffer * 8192u;
                        WriteProgressInfo();

                        if (progress != null) 
                            progress(offsetProcessed);

                        // adding back to the pool
                        initialQueue.Add(entry, _cancellationTokenSource.Token);
                    } 
                    catch {
                        if (entry != null)
                            entry.Dispose(); // the entry is being processed by writer apperantly so we should dispose it manually
                        writeQueue.CompleteAdding();
                        _cancellationTokenSource.Cancel();
                        throw;
                    }
                }
            }, _cancellationTokenSource.Token, TaskCreationOptions.LongRunning);

            // The tasks are created unstarted and started here, so one try block covers starting
            // and waiting for all three.
            try {
                runTask.Start();
                receiveTask.Start();
                writeTask.Start();
                Task.WaitAll(runTask, receiveTask, writeTask);
            }
            catch (InvalidOperationException) {
                // If the token has been cancelled, this InvalidOperationException is reported as
                // an OperationCanceledException. Otherwise it propagates unchanged.
                _cancellationTokenSource.Token.ThrowIfCancellationRequested();
                throw;
            }
            catch (AggregateException ex) {
                // Real failures take priority and are rethrown together. Only when every inner
                // exception is a cancellation is the first one rethrown, which Do then treats as a
                // cancel or an interrupt.
                var innerExceptions = ex.Flatten().InnerExceptions;
                var otherExceptions = innerExceptions.Where(x => x as OperationCanceledException == null).ToList();

                if (otherExceptions.Any()) {
                    throw new AggregateException(otherExceptions);
                }

                throw innerExceptions.First(x => x is OperationCanceledException);
            }
            finally {
                // since we are using disposable objects here (for memory management purposes)
                EmptyQueue(initialQueue);
                // All three queues are emptied of buffers on every exit path. Entries held by a
                // stage when it failed were disposed by that stage's catch.
                EmptyQueue(readQueue);
                EmptyQueue(writeQueue);
            }
        }

        /// <summary>
        /// Enumerates without removing. A second Dispose on a QueueEntry does nothing, because each
        /// buffer is nulled after release.
        /// </summary>
        private static void EmptyQueue(IEnumerable<QueueEntry> queue) {
            foreach (var t in queue) {
                t.Dispose();
            }
        }

        private void DeleteIndexFile(ulong indexFile) {
            // The deletion queue is committed right after the index file is marked for deletion.
            _repository.FileVersionIndexManager.DeleteIndexFile(indexFile, true);
            _repository.DeletionQueue.Commit();
        }

        private readonly Replay.Core.Implementation.Repositories.FileAbstraction.Indexes.IFileVersionIndexManager _fileVersionIndexManager;
        private readonly Action<VolumeImageIndexRebuildingProgressInfo> _writeProgressCallback;
        private readonly IVolumeImageInternal _volumeImage;
        private readonly IFileVersionInternal _fileVersion;
        private readonly IDvmRepositoryInternal _repository;
        private readonly VolumeImageIndexRebuildingProgressInfo _progressInfo;
        private readonly CancellationTokenSource _cancellationTokenSource;
        private bool _cancel; // cancel rebuilding and delete all progress info
        private bool _disposed;

        /// <summary>
        /// Holds one reusable batch: four pooled buffers plus the count of filled slots and the
        /// block offset of the last entry. BlockBuffer and RecordBuffer come from the same
        /// record-ids pool but hold block offsets and record ids respectively.
        /// </summary>
        private sealed class QueueEntry : IDisposable {
            public QueueEntry(IBufferService bufferService) {
                DataBuffer = bufferService.GetRecordDataBuffer(typeof(VolumeImageIndexRebuilder));
                RecordMetadataBuffer = bufferService.GetRecordMetadataBuffer(typeof(VolumeImageIndexRebuilder));
                RecordBuffer = bufferService.GetRecordIdsBuffer(typeof(VolumeImageIndexRebuilder));
                BlockBuffer = bufferService.GetRecordIdsBuffer(typeof(VolumeImageIndexRebuilder));
            }

            public IBuffer<byte> DataBuffer { get; private set; }
            public IBuffer<RecordMetadata> RecordMetadataBuffer { get; private set; }
            public IBuffer<ulong> RecordBuffer { get; private set; }
            public IBuffer<ulong> BlockBuffer { get; private set; }
            public uint EntriesInBuffer { get; set; }
            public ulong LastBlockOffset { get; set; }

            /// <summary>
            /// Each buffer is released and then nulled, so repeated calls skip it.
            /// </summary>
            public void Dispose() {
                if (DataBuffer != null) {
                    DataBuffer.Dispose();
                    DataBuffer = null;
                }

                if (RecordMetadataBuffer != null) {
                    RecordMetadataBuffer.Dispose();
                    RecordMetadataBuffer = null;
                }

                if (RecordBuffer != null) {
                    RecordBuffer.Dispose();
                    RecordBuffer = null;
                }

                if (BlockBuffer != null) {
                    BlockBuffer.Dispose();
                    BlockBuffer = null;
                }
            }
        }
    }
}
