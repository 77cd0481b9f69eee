/*
 * Serves block reads and writes for a volume snapshot backed by backup files, using an
 * index-entries map to find each volume block offset's record in a backup data file or in a
 * temporary data file. Reads pass through three background stages linked by blocking queues. One
 * task splits a caller's request into per-block data requests, skipping unmapped and cached
 * blocks; a second reads raw records from disk; a third decodes them in parallel into the caller's
 * buffer. Writes are processed synchronously, appended to temporary data and index files, and
 * recorded in the map so later reads find them. Initialize must run before any read or write, and
 * Dispose stops the stages in pipeline order before it releases files and the map.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Concurrent.Partitioners;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Replay.Common.Containers.Contracts.Buffers;
using Replay.Common.Containers.Contracts.Collections;
using Replay.Common.O3E.Contracts;
using Replay.Common.O3E.Implementation;
using Replay.Core.Contracts.Backup;
using Replay.Core.Contracts.Backup.Locations;
using Replay.Core.Contracts.BackupStorage;
using Replay.Core.Contracts.DedupeVolumeManager;
using Replay.Core.Contracts.Encryption;
using Replay.Core.Contracts.Utilities;
using Replay.Core.Implementation.Backup;
using Replay.Core.Implementation.Backup.Reader;
using Replay.Core.Implementation.Backup.Writer;
using Replay.Core.Implementation.DedupeVolumeManager;
using Replay.Core.Implementation.Repositories.FileAbstraction.Indexes;
using Replay.Core.Implementation.BackupStorage;
using Replay.Common.Contracts.Cloud;
using Replay.Common.Containers.Implementation.Collections;
using Replay.Logging;
using Replay.Common.Containers.Implementation.Buffers;

namespace Replay.Core.Implementation.RecoveryPoints.ImplementationDependent.BackupStorage
{
    // Dvm alone would name the sibling namespace ImplementationDependent.Dvm.
    using Dvm = Replay.Core.Implementation.DedupeVolumeManager.Dvm;

    /// <summary>
    /// The external-dependency properties must be set before Initialize, because Initialize uses
    /// them to build all the state the other members rely on.
    /// </summary>
    [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling", Justification = "Ok")]
    public sealed class BackupFilesReaderWriter : IBackupFileReaderWriter
    {
        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();
        private static readonly ILogger _backupLogger = Replay.Core.Implementation.BackupStorage.BackupRepositoryService.GetBackupLogger();
        /// <summary>
        /// Capacity passed as the only constructor argument of the disk-based LRU block cache,
        /// which exists only when the configuration enables caching.
        /// </summary>
        private const int DataCacheSize = 40960;
        /// <summary>
        /// DataFileNumber marker for blocks written by this instance; ReadDataEntry sends these to
        /// the temporary-file reader and never uses -1 as an index into _dataReaders.
        /// </summary>
        private const int TempDataFileReaderIndex = -1;
        /// <summary>
        /// GetChangedBlocks counts a block as changed only when its map entry points at this
        /// data-file number.
        /// </summary>
        private const int PreviousWritesDataFileReaderIndex = 0;

        private readonly IBackupSnapshotRegistry _backupSnapshotRegistry;
        private readonly BackupBasedVolumeSnapshot _snapshot;
        private readonly BackupLocationCollection _backupLocationCollection;
        private readonly bool _isWritable;
        private readonly bool _includePreviousWrites;

        /// <summary>
        /// Index-stage queue: whole caller requests, each waiting to be split into per-block data
        /// requests.
        /// </summary>
        private BlockingCollection<ReadOriginalRequest> _readIndexes;
        /// <summary>
        /// Read-stage queue: one request per block that must be read from disk, already sorted
        /// within each caller request.
        /// </summary>
        private BlockingCollection<ReadDataRequest> _readRequests;
        /// <summary>
        /// Processing-stage queue: raw records read from disk and waiting to be decoded into caller
        /// buffers.
        /// </summary>
        private BlockingCollection<DataRecordPipelineItem> _processRequests;

        /// <summary>
        /// One consumer task per queue; Dispose completes each queue and then waits on its task.
        /// </summary>
        private Task _generateIndexTask;
        private Task _readDataTask;
        private Task _processDataTask;

        /// <summary>
        /// Maps a volume block offset to the location of its record. It is retained in Initialize,
        /// released in Dispose, and changed by WriteData under _lockDataFileObject.
        /// </summary>
        private BackupBasedIndexEntriesMap _indexEntriesMap;
        /// <summary>
        /// Readers for the backup data files, selected by an entry's DataFileNumber.
        /// </summary>
        private IList<IDataFileReader> _dataReaders;
        private IDataFileWriter _dataFileWriter;
        /// <summary>
        /// Reads the temporary data file through the same stream the writer appends to, so its
        /// reads are locked together with the writer's appends.
        /// </summary>
        private IDataFileReader _dataFileReader;
        /// <summary>
        /// Receives one appended entry for each block that WriteData stores.
        /// </summary>
        private IIndexFileWriter<IndexEntryMetadata> _indexFileWriter;
        /// <summary>
        /// Decoded block contents keyed by volume block offset; null unless caching is enabled.
        /// </summary>
        private DiskBasedLruDictionary<DataRecord> _dataCache;
        private IO3ERecordProcessingPipeline _recordsProcessor;
        private ICryptographicKey _cryptoKey;
        private IBackupBasedVolumeSnapshotHelper _helper;
        private string _tempDataRootPath;

        /// <summary>
        /// Serializes temporary-file appends, index writes and map updates in WriteData against
        /// temporary-file reads in ReadDataEntry.
        /// </summary>
        private object _lockDataFileObject;
        private bool _useCashe;
        /// <summary>
        /// Map entry count taken once in Initialize; MaxBlockOffset and the bitmap sizes derive
        /// from it.
        /// </summary>
        private ulong _indexFileEntryCount;
        /// <summary>
        /// Upper bound on parallel workers in the processing stage.
        /// </summary>
        private uint _maxProcessTreads;

        /// <summary>
        /// Only stores its arguments; every resource is acquired later in Initialize.
        /// </summary>
        public BackupFilesReaderWriter(BackupBasedVolumeSnapshot snapshot, BackupLocationCollection backupLocationCollection, bool includePreviousWrites, bool isWritable)
        {
            _backupSnapshotRegistry = snapshot.Repository.VolumeSnapshotRegistry;
            _isWritable = isWritable;
            _includePreviousWrites = includePreviousWrites;
            _snapshot = snapshot;
            _backupLocationCollection = backupLocationCollection;
        }

        [ExternalDependency]
        public IIndexEntriesMapService IndexEntriesMapService { get; set; }

        [ExternalDependency]
        public IBackupBasedVolumeSnapshotHelperFactory SnapshotHelperFactory { get; set; }

        [ExternalDependency]
        public IEncryptionKeyService EncryptionKeyService { get; set; }

        [ExternalDependency]
        public IFileReaderFactory FileReaderFactory { get; set; }

        [ExternalDependency]
        public IFileWriterFactory FileWriterFactory { get; set; }

        [ExternalDependency]
        public IBackupRepositoryService BackupRepositoryService { get; set; }

        /// <summary>
        /// Highest block index covered by the map as it was retained. For example, a map of 1000
        /// entries gives 999, and the bitmaps add one back to get their size.
        /// </summary>
        public ulong MaxBlockOffset
        {
            get { return _indexFileEntryCount - 1; }
        }

        [InitializationMethod]
        [SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope", Justification = "Ok")]
        [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling", Justification = "Later")]
        public void Initialize()
        {
            // Created before any stage starts, because WriteData and the read stage both lock on
            // it.
            _lockDataFileObject = new object();

            var config = BackupRepositoryService.ReadConfiguration();
            _useCashe = config.UseCacheForBackupReaderWriter;
            _maxProcessTreads = config.MaxProcessTreads;

            // The cache exists only when configured, and every cache access elsewhere is guarded
            // by the same flag.
            if (_useCashe)
            {
                _dataCache = new DiskBasedLruDictionary<DataRecord>(DataCacheSize);
            }

            // Pipeline parameters are looked up by the snapshot's key id, so reads and writes
            // process records with that snapshot's settings.
            var pipelineParams = _backupSnapshotRegistry.GetPipelineParameters(_snapshot.EncryptionKeyId);
            _recordsProcessor = new O3ERecordProcessingPipeline(pipelineParams);
            // Retained here and paired with Release in Dispose. The flags choose whether earlier
            // writes are included and whether the map may be changed.
            _indexEntriesMap = IndexEntriesMapService.GetAndRetainBackupBasedMap(_snapshot, _includePreviousWrites, _isWritable);
            _indexFileEntryCount = (ulong)(_indexEntriesMap.EntriesCount);
            _helper = SnapshotHelperFactory.Create();
            _tempDataRootPath = _helper.GetTempDataRootPath(_snapshot);
            _dataReaders = _helper.CreateDataFileReaders(_snapshot, _includePreviousWrites, _backupLocationCollection);

            // A key is loaded only when the snapshot names one; an unencrypted snapshot leaves
            // _cryptoKey null.
            if (!string.IsNullOrEmpty(_snapshot.EncryptionKeyId))
            {
                var keyPrivte = EncryptionKeyService.LoadKey(_snapshot.EncryptionKeyId);
                _cryptoKey = Dvm.CreateKey(keyPrivte.KeyData);
            }

            if (_isWritable)
            {
                if (!Directory.Exists(_tempDataRootPath))
                {
                    Directory.CreateDirectory(_tempDataRootPath);
                }

                // File.Create truncates any existing file at this path, so each writable instance
                // starts with an empty temporary data file. The single stream is given to both the
                // writer and the reader.
                var tempDataFileStream = File.Create(_helper.GetTempDataFilePath(_snapshot));
                _dataFileWriter = FileWriterFactory.CreateDataWriter(tempDataFileStream);
                _dataFileReader = FileReaderFactory.CreateDataReader(tempDataFileStream);
                _indexFileWriter = (IIndexFileWriter<IndexEntryMetadata>)FileWriterFactory.CreateIndexWriter(_helper.GetTempIndexFilePath(_snapshot), BackupVersion.One);
            }

            // Started last, so the stage tasks run only after all the fields they use are set.
            InitializeAsyncReader();
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Ok")]
        private void InitializeAsyncReader()
        {
            _readIndexes = new BlockingCollection<ReadOriginalRequest>();
            _readRequests = new BlockingCollection<ReadDataRequest>();
            _processRequests = new BlockingCollection<DataRecordPipelineItem>();

            _generateIndexTask = Task.Factory.StartNew(() =>
            {
                foreach (var request in _readIndexes.GetConsumingEnumerable())
                {
                    try
                    {
                        // Once any block of a caller request fails, the remaining work for that
                        // request is dropped.
                        if (request.IsRequestFailed)
                        {
                            continue;
                        }

                        GenerateIndexEntries(request);
                    }
                    catch (Exception exception)
                    {
                        // The failure is recorded on the caller's request, which ReadData checks
                        // after its wait ends.
                        request.FailRequest(exception, ReadRequest<IBuffer<byte>>.IncompleteBlock);

                        _logger.DebugException(exception, "Failed to read index request for offset {0} with length {1}", request.BlockOffset, request.BlockLength);
                    }
                }
            });

            _readDataTask = Task.Factory.StartNew(() =>
            {
                foreach (var request in _readRequests.GetConsumingEnumerable())
                {
                    try
                    {
                        if (request.IsRequestFailed)
                        {
                            continue;
                        }

                        // The raw record is passed on at once; decoding happens in the parallel
                        // stage, so disk reads are never held up by processing.
                        var dataEntry = ReadDataEntry(request);
                        _processRequests.Add(dataEntry);
                    }
                    catch (Exception exception)
                    {
                        request.FailRequest(exception);

                        _logger.DebugException(exception, "Failed to read data request for offset {0} with position {1}", request.BlockOffset, request.DataPosition);
                    }
                }
            });

            _processDataTask = Task.Factory.StartNew(() =>
            {
                var options = new ParallelOptions
                {
                    MaxDegreeOfParallelism = Convert.ToInt32(_maxProcessTreads)
                };
                // Handing out one item at a time keeps Parallel.ForEach from collecting chunks
                // from the blocking enumerable, so no item waits behind items that have not yet
                // arrived.
                var partitioner = SingleItemPartitioner.Create(_processRequests.GetConsumingEnumerable());

                Parallel.ForEach(partitioner, options, request =>
                {
                    try
                    {
                        if (request.IsRequestFailed)
                        {
                            return;
                        }

                        // ProcessBlock is called only after the decoded data is in the caller's
                        // buffer, so the request's count advances only for finished blocks.
                        ProcessDataItem(request);

                        request.ProcessBlock();
                    }
                    catch (Exception exception)
                    {
                        // Failing one block fails the whole caller request, and the other stages
                        // then skip that request's remaining items.
                        request.FailRequest(exception);

                        _logger.DebugException(exception, "Failed to process data for offset {0} with position {1}", request.VolumeBlockOffset, request.DataPosition);
                    }
                });
            });
        }

        [SuppressMessage("Microsoft.Usage", "CA2213:DisposableFieldsShouldBeDisposed", MessageId = "_dataFileReader", Justification = "_dataFileWriter will dispose")]
        public void Dispose()
        {
            if (_readIndexes != null)
            {
                _readIndexes.CompleteAdding();
                _generateIndexTask.Wait();
                _generateIndexTask.Dispose();
                _generateIndexTask = null;
            }

            if (_readRequests != null)
            {
                _readRequests.CompleteAdding();
                _readDataTask.Wait();
                _readDataTask.Dispose();
                _readDataTask = null;
            }

            if (_processRequests != null)
            {
                _processRequests.CompleteAdding();
                _processDataTask.Wait();
                _processDataTask.Dispose();
                _processDataTask = null;
            }

            // Readers are disposed only after every stage has stopped, because the read stage uses
            // them.
            if (_dataReaders != null)
            {
                foreach (var reader in _dataReaders)
                {
                    reader.Dispose();
                }

                _dataReaders = null;
            }

            if (_recordsProcessor != null)
            {
                _recordsProcessor.Dispose();
                _recordsProcessor = null;
            }

            // Release pairs with GetAndRetainBackupBasedMap in Initialize.
            if (_indexEntriesMap != null)
            {
                _indexEntriesMap.Release();
                _indexEntriesMap = null;
            }

            if (_dataCache != null)
            {
                _dataCache.Dispose();
                _dataCache = null;
            }

            // The temporary-file reader is not disposed on its own; it shares the stream that was
            // passed to this writer.
            if (_dataFileWriter != null)
            {
                _dataFileWriter.Dispose();
                _dataFileWriter = null;
            }

            if (_indexFileWriter != null)
            {
                _indexFileWriter.Dispose();
                _indexFileWriter = null;
            }

            if (_cryptoKey != null)
            {
                _cryptoKey.Dispose();
                _cryptoKey = null;
            }

            // The queues are disposed only here, after all three tasks have finished enumerating
            // them.
            if (_processRequests != null)
            {
                _processRequests.Dispose();
                _processRequests = null;
            }

            if (_readRequests != null)
            {
                _readRequests.Dispose();
                _readRequests = null;
            }

            if (_readIndexes != null)
            {
                _readIndexes.Dispose();
                _readIndexes = null;
            }
        }

        /// <summary>
        /// Blocks the calling thread. It queues the request to the index stage and waits on its
        /// completion event, then throws an AggregateException of the collected errors if any stage
        /// failed the request. For example, offset 10 with length 4 reads volume blocks 10 to 13
        /// into dataBuffer, one block size apart.
        /// </summary>
        public void ReadData(ulong blockOffset, uint blockLength, IBuffer<byte> dataBuffer)
        {
            using (var request = new ReadOriginalRequest(blockOffset, blockLength, dataBuffer))
            {
                var sw = new System.Diagnostics.Stopwatch();
                sw.Start();
                _backupLogger.Debug("Start read data: start time {0}; offset {1}; length {2}; left in queue {3}; request id {4}", request.StarTime, blockOffset, blockLength, request.ProcessedBlockCounter, request.RequestId);

                // The wait can end only if the stages account for every block through
                // ProcessBlock, whether skipped, cached or decoded, or else fail the request.
                _readIndexes.Add(request);
                request.CompleteEvent.WaitOne();

                sw.Stop();
                _backupLogger.Debug("End read data: elapsed {0}, start time {1}; end time {2}; offset {3}; length {4}; request id {5}", sw.ElapsedMilliseconds, request.StarTime, request.EndTime, blockOffset, blockLength, request.RequestId);

                // The request is disposed by the using block whether or not this throws.
                if (request.IsRequestFailed)
                {
                    var ex = new AggregateException(request.Exceptions);
                    _backupLogger.DebugException(ex, "Request failed.");
                    throw ex;
                }
            }
        }

        /// <summary>
        /// Stores each block on its own. Block i is copied from dataBuffer.Block starting at i
        /// times the block size and run through the write pipeline to get its stored form and
        /// record metadata. It is then appended to the temporary data and index files, and the map
        /// is pointed at the new record. For example, blockOffset 100 with blockLength 3 writes
        /// volume blocks 100, 101 and 102. The temporary writers exist only on a writable instance.
        /// </summary>
        public void WriteData(ulong blockOffset, uint blockLength, IBuffer<byte> dataBuffer)
        {
            for (var currentBlock = 0U; currentBlock < blockLength; currentBlock++)
            {
                var volumeBlockOffset = blockOffset + currentBlock;

                // remove from cache
                if (_useCashe)
                {
                    // A cached copy would be stale after this write, so it is dropped before the
                    // new data is stored.
                    _dataCache.Remove(volumeBlockOffset);
                }

                // process record before write
                // get records array
                var blockData = new byte[Dvm.DEDUPE_VOLUME_BLOCK_SIZE];
                Buffer.BlockCopy(dataBuffer.Block, (int)(currentBlock * Dvm.DEDUPE_VOLUME_BLOCK_SIZE), blockData, 0, Dvm.DEDUPE_VOLUME_BLOCK_SIZE);
                var resultData = new byte[Dvm.DEDUPE_VOLUME_BLOCK_SIZE];
                using (var recordS = new AdHocBuffer<RecordMetadata>(new RecordMetadata[1]))
                {
                    using (var blockDataB = blockData.Pin())
                    using (var resultDataB = resultData.Pin())
                    {
                        using (var recordB = recordS.Pin())
                        {
                            // Processes exactly one record; the pipeline fills the record metadata
                            // that is stored with the result in both the data and index files.
                            _recordsProcessor.ProcessRecordsForWrite(blockDataB.Ptr, resultDataB.Ptr, recordB.Ptr, 1);
                        }

                        // write
                        using (var dataToWrite = new AdHocBuffer<byte>(resultData))
                        {
                            // Locked so that the append, the index entry and the map update happen
                            // as one step relative to other writes and to temporary-file reads,
                            // which share the same stream.
                            lock (_lockDataFileObject)
                            {
                                // The append relies on the position being at the end, and the
                                // reader that shares this stream may have moved it.
                                _dataFileWriter.MoveToEnd();
                                long offset;
                                var record = recordS.Block[0];
                                // The returned file location is what later reads of this block use
                                // to find the record.
                                var fileLocation = _dataFileWriter.WriteRecord(dataToWrite, record, false, out offset);
                                var newEntry = new IndexEntryMetadata
                                {
                                    FileLocation = fileLocation,
                                    RecordMetadata = record,
                                    VolumeBlockOffset = volumeBlockOffset
                                };
                                // The index file gets a persistent entry per written block, keyed
                                // by its volume block offset.
                                _indexFileWriter.AppendEntry(newEntry);

                                var blockIndexEntry = new MappedIndexEntryMetadata {
                                    RecordMetadata = record,
                                    FileLocation = fileLocation,
                                    DataFileNumber = TempDataFileReaderIndex
                                };

                                // Marking the entry with TempDataFileReaderIndex sends later reads
                                // of this block to the temporary-file reader.
                                _indexEntriesMap.Set(volumeBlockOffset, blockIndexEntry);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Flushes whichever temporary writers exist; on a read-only instance both are null and
        /// nothing happens.
        /// </summary>
        public void Flush()
        {
            if (_dataFileWriter != null)
            {
                _dataFileWriter.Flush();
            }

            if (_indexFileWriter != null)
            {
                _indexFileWriter.Flush();
            }
        }

        public IBitmap GetChangedBlocks()
        {
            // The bitmap covers every block in the map as it was retained. Blocks written by this
            // instance carry TempDataFileReaderIndex and are not set here.
            var bitmap = new SparseBitmap(MaxBlockOffset + 1);

            // Without temporary data for the snapshot, the bitmap is returned with no bits set.
            if (_helper.IsTempDataExists(_snapshot))
            {
                ForEachIndexEntry((block, entry) =>
                {
                    if (entry.DataFileNumber == PreviousWritesDataFileReaderIndex)
                    {
                        bitmap.SetAt(block, true);
                    }
                });
            }

            return bitmap;
        }

        public IBitmap GetAllocatedBlocks()
        {
            // Sets a bit for each block that has any map entry, whatever file holds it; unmapped
            // blocks stay clear.
            var bitmap = new SparseBitmap(MaxBlockOffset + 1);

            ForEachIndexEntry((block, entry) => bitmap.SetAt(block, true));

            return bitmap;
        }

        /// <summary>
        /// Generate read data entry requests.
        /// </summary>
        /// <param name="readRequest">original read request that we split into multiple single disk reads</param>
        private void GenerateIndexEntries(ReadOriginalRequest readRequest)
        {
            // Runs on the index stage. For each block it leaves zeros when there is no entry,
            // copies from the cache, or queues a disk read that carries the block's byte position
            // in the buffer. The position advances for every block, so with block size B the third
            // block always lands at 2B.
            var sw = new System.Diagnostics.Stopwatch();
            sw.Start();
            // All entries are looked up before the buffer is touched.
            var blocks = new List<MappedIndexEntryMetadata>();
            for (ulong currentBlock = 0; currentBlock < readRequest.BlockLength; currentBlock += 1)
            {
                var entry = _indexEntriesMap.Get(readRequest.BlockOffset + currentBlock);
                blocks.Add(entry);
            }

            // Clearing first is what makes unmapped blocks read as zeros, since they are skipped
            // without writing anything.
            readRequest.DataBuffer.Clear();
            var dataPosition = 0U;
            var skippedCounter = 0;
            var getFromCacheCounter = 0;
            var addedItemCounter = 0;
            var orderedRequests = new List<ReadDataRequest>();
            for (var currentBlock = 0U; currentBlock < readRequest.BlockLength; currentBlock++)
            {
                var indexEntry = blocks[(int)currentBlock];
                if (indexEntry == null)
                {
                    // is not allocated or zeroed, we didn't modify the data, so needs to be zero
                    dataPosition += (uint)Dvm.DEDUPE_VOLUME_BLOCK_SIZE;
                    // Skipped blocks count as processed at once, so a request made up only of
                    // unmapped blocks needs no later stage.
                    readRequest.ProcessBlock();
                    skippedCounter += 1;
                    continue;
                }

                var volumeBlockOffset = readRequest.BlockOffset + currentBlock;

                if (_useCashe)
                {
                    DataRecord data;
                    if (_dataCache.TryGetValue(volumeBlockOffset, out data))
                    {
                        // The cache holds decoded data, so a hit is copied straight to
                        // StartingOffset plus the block's position in the caller's buffer.
                        Buffer.BlockCopy(data.Data, 0, readRequest.DataBuffer.Block, (int)(readRequest.DataBuffer.StartingOffset + dataPosition), Dvm.DEDUPE_VOLUME_BLOCK_SIZE);
                        dataPosition += (uint)Dvm.DEDUPE_VOLUME_BLOCK_SIZE;
                        readRequest.ProcessBlock();
                        getFromCacheCounter += 1;
                        continue;
                    }
                }

                // add new block
                orderedRequests.Add(new ReadDataRequest(volumeBlockOffset, dataPosition, indexEntry, readRequest));
                addedItemCounter += 1;

                dataPosition += (uint)Dvm.DEDUPE_VOLUME_BLOCK_SIZE;
            }

            // read blocks from disk ordered by file name and position
            var readData = orderedRequests.OrderBy(x => x.IndexEntryMetadata);
            foreach (var dataRequest in readData)
            {
                _readRequests.Add(dataRequest);
            }

            sw.Stop();
            // Logs only when generation took at least a millisecond.
            if(sw.ElapsedMilliseconds > 0)
            _backupLogger.Debug("Generating data requests: elapsed {0}; skipped {1}; in cache {2}; added items {3}; volume block offset {4}; left in queue {5}; original request id {6}", sw.ElapsedMilliseconds, skippedCounter, getFromCacheCounter, addedItemCounter, readRequest.BlockOffset, readRequest.ProcessedBlockCounter, readRequest.RequestId);
        }

        /// <summary>
        /// Runs on the parallel stage. It decodes one raw record with the read pipeline straight
        /// into a block-sized window of the caller's buffer at the item's position, and copies the
        /// decoded block into the cache when caching is on. Each block writes only its own window,
        /// which is what lets blocks of one request be decoded in parallel.
        /// </summary>
        private void ProcessDataItem(DataRecordPipelineItem dataEntry)
        {
            using (var subsetBuffer = new SubsetBuffer<byte>(dataEntry.OriginalReadRequest.DataBuffer, dataEntry.DataPosition, (uint)Dvm.DEDUPE_VOLUME_BLOCK_SIZE, false)) // create a subset from request data to acts as a buffer with offset for the second processing pipeline step.
            using (var blockDataB = dataEntry.RawData.Pin())
            using (var recordMetadataB = dataEntry.RecordMetadata.Pin())
            using (var resultDataB = subsetBuffer.Pin())
            {
                var seconds = new System.Diagnostics.Stopwatch();
                seconds.Start();
                _recordsProcessor.ProcessRecordsForRead(blockDataB.Ptr, resultDataB.Ptr, recordMetadataB.Ptr, 1);
                seconds.Stop();

                if (seconds.ElapsedMilliseconds > 0)
                {
                    _backupLogger.Debug("Process record for read: elapsed {0} on position {1} for volume block offset {2}; left in queue {3}; original request id {4}", seconds.ElapsedMilliseconds, dataEntry.DataPosition, dataEntry.VolumeBlockOffset, dataEntry.OriginalReadRequest.ProcessedBlockCounter, dataEntry.OriginalReadRequest.RequestId);
                }

                if (_useCashe)
                {
                    seconds.Restart();
                    var cacheData = new DataRecord();
                    // The decoded bytes are copied out of the caller's buffer after processing,
                    // which is why a later cache hit needs no decoding.
                    Buffer.BlockCopy(dataEntry.OriginalReadRequest.DataBuffer.Block, (int)(dataEntry.OriginalReadRequest.DataBuffer.StartingOffset + dataEntry.DataPosition), cacheData.Data, 0, Dvm.DEDUPE_VOLUME_BLOCK_SIZE);
                    _dataCache.Add(dataEntry.VolumeBlockOffset, cacheData);
                    seconds.Stop();
                    _backupLogger.Debug("Adding record offset {0} to cache takes {1}", dataEntry.DataPosition, seconds.ElapsedMilliseconds);
                }
            }
        }

        /// <summary>
        /// Runs on the read stage. It allocates an item that carries the record metadata and target
        /// position, then reads RecordMetadata.Size bytes of the raw record into the item's
        /// block-sized buffer.
        /// </summary>
        private DataRecordPipelineItem ReadDataEntry(ReadDataRequest request)
        {
            var dataEntry = DataRecordPipelineItem.Allocate(request.IndexEntryMetadata.RecordMetadata);
            dataEntry.VolumeBlockOffset = request.BlockOffset;
            dataEntry.DataPosition = request.DataPosition;
            dataEntry.OriginalReadRequest = request.OriginalReadRequest;

            var tempData = request.IndexEntryMetadata.DataFileNumber == TempDataFileReaderIndex;
            var sw = new System.Diagnostics.Stopwatch();
            sw.Start();
            // Temporary-file records share a stream with WriteData's appends, so they are read
            // under the same lock.
            if (tempData)
            {
                lock (_lockDataFileObject)
                {
                    _dataFileReader.ReadRecord(request.IndexEntryMetadata.FileLocation.Offset, dataEntry.RawData, request.IndexEntryMetadata.RecordMetadata.Size);
                }
            }
            else
            {
                // Backup data-file reads take no lock; only this single stage task uses these
                // readers, so the reads run one at a time.
                _dataReaders[request.IndexEntryMetadata.DataFileNumber].ReadRecord(request.IndexEntryMetadata.FileLocation.Offset, dataEntry.RawData, request.IndexEntryMetadata.RecordMetadata.Size);
            }

            sw.Stop();
            if(sw.ElapsedMilliseconds > 0)
                _backupLogger.Debug("Read request: elapsed {0}; offset {1}; size {2}; data position {3}; left in queue {4}; original request id {5}", sw.ElapsedMilliseconds, request.IndexEntryMetadata.FileLocation.Offset, request.IndexEntryMetadata.RecordMetadata.Size, dataEntry.DataPosition, dataEntry.OriginalReadRequest.ProcessedBlockCounter, dataEntry.OriginalReadRequest.RequestId);
            
            return dataEntry;
        }

        private void ForEachIndexEntry(Action<ulong, MappedIndexEntryMetadata> entryHandler)
        {
            // The bound is the map's current entry count, read on each pass, not
            // _indexFileEntryCount.
            for (ulong block = 0; block < (ulong)_indexEntriesMap.EntriesCount; block++)
            {
                var blockIndexEntry = _indexEntriesMap.Get(block);
                if (blockIndexEntry != null)
                {
                    entryHandler(block, blockIndexEntry);
                }
            }
        }

        /// <summary>
        /// One disk read for one block: which record to read, where its decoded bytes go in the
        /// caller's buffer, and the caller request whose failure state it shares.
        /// </summary>
        private class ReadDataRequest
        {
            public ReadDataRequest(ulong blockOffset, uint dataPosition, MappedIndexEntryMetadata indexEntryMetadata, ReadOriginalRequest originalReadRequest)
            {
                BlockOffset = blockOffset;
                DataPosition = dataPosition;
                IndexEntryMetadata = indexEntryMetadata;
                OriginalReadRequest = originalReadRequest;
            }

            public ReadOriginalRequest OriginalReadRequest { get; private set; }

            public ulong BlockOffset { get; private set; }

            public uint DataPosition { get; private set; }

            public MappedIndexEntryMetadata IndexEntryMetadata { get; private set; }

            public bool IsRequestFailed
            {
                get
                {
                    if (OriginalReadRequest != null)
                    {
                        return OriginalReadRequest.IsRequestFailed;
                    }

                    return false;
                }
            }

            /// <summary>
            /// Failing a single block fails the whole caller request, with IncompleteBlock passed
            /// along.
            /// </summary>
            public void FailRequest(Exception exception)
            {
                if (OriginalReadRequest != null)
                {
                    OriginalReadRequest.FailRequest(exception, ReadRequest<IBuffer<byte>>.IncompleteBlock);
                }
            }
        }
        /// <summary>
        /// Carries one block from the read stage to the processing stage: raw record bytes, the
        /// record's metadata and where the decoded result belongs.
        /// </summary>
        private sealed class DataRecordPipelineItem : IDisposable
        {
            public ReadOriginalRequest OriginalReadRequest { get; set; }

            public IBuffer<byte> RawData { get; set; }

            public IBuffer<RecordMetadata> RecordMetadata { get; set; }

            public ulong VolumeBlockOffset { get; set; }

            public uint DataPosition { get; set; }

            public bool IsRequestFailed
            {
                get
                {
                    if (OriginalReadRequest != null)
                    {
                        return OriginalReadRequest.IsRequestFailed;
                    }

                    return false;
                }
            }

            /// <summary>
            /// Creates block-sized raw storage and a one-element metadata buffer. If either
            /// allocation throws, whatever was already created is disposed before the exception is
            /// rethrown.
            /// </summary>
            public static DataRecordPipelineItem Allocate(RecordMetadata recordMetadata)
            {
                var dataEntry = new DataRecordPipelineItem();
                try
                {
                    dataEntry.RawData = new AdHocBuffer<byte>(new byte[Dvm.DEDUPE_VOLUME_BLOCK_SIZE]);
                    dataEntry.RecordMetadata = new AdHocBuffer<RecordMetadata>(new[]
                    {
                                recordMetadata
                            });
                }
                catch
                {
                    dataEntry.Dispose();
                    throw;
                }

                return dataEntry;
            }

            /// <summary>
            /// Counts this block toward the caller request's completion.
            /// </summary>
            public void ProcessBlock()
            {
                if (OriginalReadRequest != null)
                {
                    OriginalReadRequest.ProcessBlock();
                }
            }

            public void FailRequest(Exception exception)
            {
                if (OriginalReadRequest != null)
                {
                    OriginalReadRequest.FailRequest(exception, ReadRequest<IBuffer<byte>>.IncompleteBlock);
                }
            }

            /// <summary>
            /// Null checks let this run on a partly allocated item or run twice.
            /// </summary>
            public void Dispose()
            {
                if (RawData != null)
                {
                    RawData.Dispose();
                    RawData = null;
                }

                if (RecordMetadata != null)
                {
                    RecordMetadata.Dispose();
                    RecordMetadata = null;
                }
            }
        }

        /// <summary>
        /// Cache value holding exactly one block of decoded bytes; the layout attributes describe
        /// it as a fixed-size array of that length.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private sealed class DataRecord
        {
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = Dvm.DEDUPE_VOLUME_BLOCK_SIZE, ArraySubType = UnmanagedType.U1)]
            [SuppressMessage("StyleCop.CSharp.MaintainabilityRules", "SA1401:FieldsMustBePrivate", Justification = "Reviewed.")]
            public byte[] Data = new byte[Dvm.DEDUPE_VOLUME_BLOCK_SIZE];
        }

        /// <summary>
        /// The caller's whole request; block counting, failure state, timing and the completion
        /// event come from ReadRequest.
        /// </summary>
        private sealed class ReadOriginalRequest : ReadRequest<IBuffer<byte>>
        {
            public ReadOriginalRequest(ulong blockOffset, uint blockLength, IBuffer<byte> dataBuffer)
                : base(blockOffset, blockLength, dataBuffer)
            {
            }
        }
    }
}
