/*
 * Merges a chain of file versions into one new file version. The inputs are sorted newest-first by
 * following parent and child links, and all of them must share one encryption key. A reader task
 * then pulls record ids from a chained index reader over the versions into a shared queue, while a
 * writer task that a subclass supplies drains that queue into a builder. Once both tasks finish,
 * the newest version's custom metadata is copied and the volume image header is adjusted. The
 * builder is then committed, and size, creation time and merged epochs are set. StartMerge must
 * run first, because it stores the token and progress callback that Merge uses.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Replay.Core.Contracts.Buffers;
using Replay.Core.Contracts.DedupeVolumeManager;
using Replay.Core.Contracts.Repositories;
using Replay.Core.Contracts.Repositories.Exceptions;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Implementation.Rollup;
using Replay.Core.Implementation.RecoveryPoints;
using Replay.Core.Implementation.Repositories.FileAbstraction.Indexes;
using Replay.Logging;

namespace Replay.Core.Implementation.Repositories.FileAbstraction.Merging
{
    /// <summary>
    /// Subclasses supply the builder and the writer loop, and may set BaseRecordsCorrection and
    /// react to a cloned base index through CompleteCloneIndexFileFromBase.
    /// </summary>
    public abstract class BaseFileVersionMerger : IFileVersionMerger
    {
        protected static readonly uint IndexHeaderSize = FileVersionIndexManager.IndexHeaderSize;

        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();
        
        /// <summary>
        /// The input is copied into an array once in the constructor, so a lazily evaluated
        /// sequence is enumerated only at this point.
        /// </summary>
        private readonly IFileVersionInternal[] _fileVersionsToMerge;
        /// <summary>
        /// Sorting, the block total and the index chain are lazy, so each is computed on first use
        /// and then reused for the lifetime of the merger.
        /// </summary>
        private readonly Lazy<ICollection<IFileVersionInternal>> _sortedFileVersions;
        private readonly Lazy<ulong> _totalBlocksToProcess;
        private readonly Lazy<IFileVersionIndexReader> _incrementalIndexChainReader;

        /// <summary>
        /// Both stay at their defaults until StartMerge sets them, so progress goes unreported and
        /// the token is not cancelable before a merge starts.
        /// </summary>
        private Action<ulong, ulong, string> _progressCallback;
        private CancellationToken _cancellationToken;

        protected BaseFileVersionMerger(IEnumerable<IFileVersionInternal> fileVersionsToMerge, IBufferService bufferService, IDvmRepositoryInternal repositoryInternal,
            IFileVersionIndexManager fileVersionIndexManager)
        {
            // The chain is opened lazily so that Dispose can tell whether it was ever opened.
            _incrementalIndexChainReader = new Lazy<IFileVersionIndexReader>(OpenIncrementalIndexFilesChainForRead);
            BaseRecordsCorrection = 0;

            _fileVersionsToMerge = fileVersionsToMerge.ToArray();
            _sortedFileVersions = new Lazy<ICollection<IFileVersionInternal>>(SortFileVersions);

            IndexManager = fileVersionIndexManager;
            RepositoryInternal = repositoryInternal;
            BufferService = bufferService;
            _totalBlocksToProcess = new Lazy<ulong>(CalculateTotalBlocksToProcess);
        }

        /// <summary>
        /// Opens a new reader on the base index each time it is read. It reports true when the
        /// index manager returns an incremental reader for that index rather than a plain one.
        /// </summary>
        public bool HasOrphanedImagesToMerge
        {
            get
            {
                if (HasBaseFileVersionToMerge)
                {
                    using (IFileVersionIndexReader incrementalIndexChainReader = IndexManager.OpenIndexForRead(BaseFileVersionToMerge.Specification.IndexRpfsFileId))
                    {
                        return incrementalIndexChainReader is IncrementalFileVersionIndexReader;
                    }
                }

                return false;
            }
        }

        public ulong TotalBytesToProcess
        {
            // Blocks are 8192 bytes, so 1000 blocks give 8,192,000 bytes.
            get { return _totalBlocksToProcess.Value*8192UL; }
        }

        /// <summary>
        /// Gets the merged file version size (number of blocks * block size).
        /// </summary>
        public ulong MergedFileVersionSize
        {
            // Counts the chain entries and adds the correction, then converts to bytes. For
            // example, 500 entries plus a correction of 12 gives 512 × 8192 = 4,194,304 bytes.
            // Reading this opens the chain if it is not open yet.
            get { return (IncrementalIndexChainReader.CountEntries() + BaseRecordsCorrection)*8192UL; }
        }

        /// <summary>
        /// Gets the base records correction, a base file version record count is usually smaller than the physical filesize since not all of the saved
        /// blocks are referenced, so this is the difference between the file size and reference count.
        /// </summary>
        protected ulong BaseRecordsCorrection { get; set; }

        protected ICollection<IFileVersionInternal> SortedFileVersionsToMerge
        {
            get { return _sortedFileVersions.Value; }
        }

        protected IFileVersionInternal NewestFileVersionToMerge
        {
            // The sorted list is reversed to newest-first, so the first item is the newest and the
            // last item is the oldest. Both getters throw on an empty list.
            get { return SortedFileVersionsToMerge.First(); }
        }

        protected IFileVersionInternal OldestFileVersionToMerge
        {
            get { return SortedFileVersionsToMerge.Last(); }
        }

        [SuppressMessage("Microsoft.Design", "CA1065:DoNotRaiseExceptionsInUnexpectedLocations", Justification = "It's ok")]
        protected IFileVersionInternal BaseFileVersionToMerge
        {
            get
            {
                IFileVersionInternal baseFileVersionToMerge = null;
                try 
                {
                    // A base version has no parent object and a parent number of 0.
                    // SingleOrDefault throws when two such versions exist, and that error is
                    // rethrown as an ArgumentException. This property is re-evaluated on every
                    // access.
                    baseFileVersionToMerge = SortedFileVersionsToMerge.SingleOrDefault(x => x.ParentVersion == null && x.Specification.ParentNumber == 0);
                }
                catch (InvalidOperationException)
                {
                    throw new ArgumentException(RepositoriesLocalization.OneBaseFileVersionShouldBeUsed);
                }

                if (baseFileVersionToMerge != null)
                {
                    // A base version, when one is present, must be the oldest of the sorted
                    // versions. Otherwise the merge is rejected.
                    if (!ReferenceEquals(baseFileVersionToMerge, OldestFileVersionToMerge))
                    {
                        throw new ArgumentException(RepositoriesLocalization.BaseFileVersionShouldBeTheOldestFileVersion);
                    }
                }

                return baseFileVersionToMerge;
            }
        }

        protected bool HasBaseFileVersionToMerge
        {
            get { return BaseFileVersionToMerge != null; }
        }

        protected ulong MergedFileVersionParentNumber
        {
            get
            {
                // When the base is included, the merged version has no parent (0). Otherwise it
                // takes the oldest version's parent number, so it attaches where the oldest
                // version was attached.
                var mergedFileVersionParentNumber = HasBaseFileVersionToMerge ? 0UL : OldestFileVersionToMerge.Specification.ParentNumber;
                return mergedFileVersionParentNumber;
            }
        }

        protected FileVersionParameters MergedFileVersionParameters
        {
            get
            {
                // All settings are taken from the newest version, and the version size starts at
                // 0.
                return new FileVersionParameters
                {
                    TotalCapacity = NewestFileVersionToMerge.TotalCapacity,
                    VersionSize = 0,
                    EnableCompression = NewestFileVersionToMerge.IsCompressed,
                    EnableDedupe = NewestFileVersionToMerge.IsDeduplicated,
                    EncryptionKeyId = NewestFileVersionToMerge.EncryptionKeyId
                };
            }
        }

        protected ICollection<uint> MergedEpochs
        {
            get
            {
                // Every version except the newest adds its own header epoch number. Every version,
                // the newest included, adds any epochs it already merged. For example, newest
                // merged [4] and older header 4 give [4, 4], which Distinct reduces to [4].
                List<uint> epochs = new List<uint>();

                foreach (var sortedFileVersionToMerge in SortedFileVersionsToMerge)
                {
                    var mergedFileVersionHeader = sortedFileVersionToMerge.ReadCustomMetadata<VolumeImageHeader>("header");
                    if (!ReferenceEquals(sortedFileVersionToMerge, NewestFileVersionToMerge) && mergedFileVersionHeader != null && mergedFileVersionHeader.ReplayInfo != null)
                    {
                        epochs.Add(mergedFileVersionHeader.ReplayInfo.Number);
                    }

                    if (sortedFileVersionToMerge.Specification.MergedEpochNumbers.Any())
                    {
                        epochs.AddRange(sortedFileVersionToMerge.Specification.MergedEpochNumbers);
                    }
                }

                return epochs.Distinct().ToArray();
            }
        }

        /// <summary>
        /// This property and IncrementalVersionsSize are set only inside
        /// CalculateTotalBlocksToProcess, so they stay 0 until TotalBytesToProcess has been read.
        /// </summary>
        protected ulong BaseIndexFileSize { get; private set; }

        /// <summary>
        /// Holds a block count, not bytes: the sum of VersionSize / 8192 over the non-base
        /// versions.
        /// </summary>
        protected ulong IncrementalVersionsSize { get; private set; }

        protected bool IsProgressMonitored
        {
            get { return _progressCallback != null; }
        }

        protected CancellationToken CancellationToken
        {
            get { return _cancellationToken; }
        }

        protected IDedupeVolume DedupeVolume
        {
            get { return RepositoryInternal.Volume; }
        }

        protected IFileVersionIndexManager IndexManager { get; private set; }

        protected IDvmRepositoryInternal RepositoryInternal { get; private set; }

        protected IBufferService BufferService { get; private set; }

        private IFileVersionIndexReader IncrementalIndexChainReader
        {
            get { return _incrementalIndexChainReader.Value; }
        }

        /// <summary>
        /// Stores the callback and token before the task starts, because Merge and the reader and
        /// writer tasks read them. A token that is already canceled keeps the task from starting.
        /// </summary>
        public Task<IFileVersion> StartMerge(CancellationToken cancellationToken, Action<ulong, ulong, string> progressCallback)
        {
            _progressCallback = progressCallback;
            _cancellationToken = cancellationToken;

            return Task<IFileVersion>.Factory.StartNew(Merge, cancellationToken);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Disposes the chain reader only if it was created, so disposing never opens the chain
        /// just to close it.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (_incrementalIndexChainReader.IsValueCreated)
                {
                    _incrementalIndexChainReader.Value.Dispose();
                }
            }
        }

        protected void ReportProgress(ulong bytesDone, string phase)
        {
            if (IsProgressMonitored)
            {
                // The callback receives the bytes done, the total bytes and the phase name. The
                // first call triggers the lazy block count.
                _progressCallback(bytesDone, TotalBytesToProcess, phase);
            }
        }

        /// <summary>
        /// Tries clone index file from the base file version. Returns true on success, otherwise false. 
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1021:AvoidOutParameters", MessageId = "0#", Justification = "This is TRY method so it's ok")]
        protected bool TryCloneIndexFileFromBase(out ulong clonedIndexFileId, ulong clonedCapacity)
        {
            clonedIndexFileId = 0;

            // Cloning happens only when a base is present and its index is not read as
            // incremental. Otherwise the caller gets false and an id of 0.
            if (!HasBaseFileVersionToMerge || HasOrphanedImagesToMerge)
            {
                return false;
            }

            _logger.Debug("Since base file version persists in chain, cloning its index file");
            using (IRpfsFile baseIndexFile = RepositoryInternal.Volume.RecoveryPointFileSystem.Open(BaseFileVersionToMerge.Specification.IndexRpfsFileId))
            {
                // The copy is made at the requested capacity and reports progress as the clone
                // phase. Only its id leaves this method, after both files are closed.
                using (var clonedFile = baseIndexFile.Clone(ReportProgressWhileCloningIndexFile, clonedCapacity))
                {
                    _logger.Debug("Created cloned index file ID '{0}' size '{1}'", clonedFile.Id, clonedFile.GetSize());
                    clonedIndexFileId = clonedFile.Id;
                }
            }

            // The subclass hook runs after the cloned file is closed and the id is known.
            CompleteCloneIndexFileFromBase(clonedIndexFileId);

            return true;
        }

        protected virtual void CompleteCloneIndexFileFromBase(ulong clonedIndexFileId)
        {
            // Do nothing
        }

        protected abstract IFileVersionBuilder CreateMergedFileVersionBuilder();

        protected abstract void WriteRecordIdsToMergedFileVersion(IFileVersionBuilder mergedVersionBuilder, RecordIdsPortionCollection readWriteQueue, CancellationTokenSource cancellationTokenSource);
        
        /// <exception cref="FileVersionsHaveDifferentEncryptionKeysException">Raised if file versions to merge are encrypted with different keys.</exception>
        private IFileVersion Merge()
        {
            // The key check runs before any builder is created, so a mismatch throws before
            // anything is written.
            EnsureAllFileVersionsHaveSameEncryptionKey();
            LogMergedVersionSettings();

            IFileVersionInternal mergedFileVersion = null;
            // The builder is disposed after the commit, so its index and metadata must both be
            // written inside this block.
            using (var mergedVersionBuilder = CreateMergedFileVersionBuilder())
            {
                WriteIndexFileToMergedFileVersion(mergedVersionBuilder);
                mergedFileVersion = WriteFileVersionMetadataAndCommit(mergedVersionBuilder);
            }

            return mergedFileVersion;
        }

        private IFileVersionIndexReader OpenIncrementalIndexFilesChainForRead()
        {
            IFileVersionIndexReader incrementalIndexChainReader;
            if (HasBaseFileVersionToMerge)
            {
                _logger.Debug("Chain contains a base file version created '{0}' number '{1}' size '{2}'", BaseFileVersionToMerge.Created, BaseFileVersionToMerge.Number, BaseFileVersionToMerge.VersionSize);
                // The base index is left out of this chain, and MergedFileVersionSize adds
                // BaseRecordsCorrection on top of the chain's entry count.
                var filesToMergeWithoutBaseFileVersion = SortedFileVersionsToMerge.Where(fv => !ReferenceEquals(fv, BaseFileVersionToMerge)).ToArray();
                incrementalIndexChainReader = OpenPartialIndexChainForRead(filesToMergeWithoutBaseFileVersion);
            }
            else
            {
                incrementalIndexChainReader = OpenPartialIndexChainForRead(SortedFileVersionsToMerge);
            }
    
            return incrementalIndexChainReader;
        }

        private IFileVersionIndexReader OpenPartialIndexChainForRead(ICollection<IFileVersionInternal> sortedFileVersions)
        {
            var fileVersionsIndexRpfsFileIds = sortedFileVersions.Select(x => x.Specification.IndexRpfsFileId);
            // Capacity comes from the first version in the collection, which is the newest. The
            // entry capacity is the byte capacity rounded up to blocks, plus one. For example,
            // 100,000 bytes gives (100,000 + 8191) / 8192 = 13, and 13 + 1 = 14.
            ulong maxTotalCapacity = sortedFileVersions.First().GetMaxTotalCapacity();
            ulong incrementalIndexEntryCapacity = (maxTotalCapacity + 8192UL - 1)/8192UL + 1;
            IFileVersionIndexReader incrementalIndexChainReader = IndexManager.OpenPartialIndexChainForRead(fileVersionsIndexRpfsFileIds, incrementalIndexEntryCapacity);
    
            return incrementalIndexChainReader;
        }

        /// <exception cref="FileVersionsHaveDifferentEncryptionKeysException">Raised if file versions to merge are encrypted with different keys.</exception>
        private void EnsureAllFileVersionsHaveSameEncryptionKey()
        {
            // Keys are compared with the custom comparer. More than one distinct key aborts the
            // merge.
            if (SortedFileVersionsToMerge.Select(x => x.EncryptionKeyId).Distinct(new EncryptionKeyIdEqualityComparer()).Count() > 1)
            {
                throw new FileVersionsHaveDifferentEncryptionKeysException(RepositoriesLocalization.AllFileVersionsMustHaveTheSameEncryptionKey);
            }
        }

        private void LogMergedVersionSettings()
        {
            _logger.Debug("Parent version number for new version '{0}'", MergedFileVersionParentNumber);
            _logger.Debug("Parameters for new version: Enable Deduplication '{0}' Enable Compression '{1}' Encryption Key ID '{2}' Total Capacity '{3}' Version Size '{4}'",
                MergedFileVersionParameters.EnableDedupe, MergedFileVersionParameters.EnableCompression, MergedFileVersionParameters.EncryptionKeyId, MergedFileVersionParameters.TotalCapacity,
                MergedFileVersionParameters.VersionSize);
        }

        private void WriteIndexFileToMergedFileVersion(IFileVersionBuilder mergedVersionBuilder)
        {
            // The linked source is passed to both the reader and the writer. A cancellation of the
            // outer token reaches both of them through this source.
            using (var cancellationTokenSource = CancellationToken.CreateLinkedSource())
            {
                using (RecordIdsPortionCollection readWriteQueue = new RecordIdsPortionCollection())
                {
                    Task readRecordIdsTask = StartReadRecordIdsFromIndex(IncrementalIndexChainReader, readWriteQueue, cancellationTokenSource);
                    Task writeRecordIdsTask = StartWriteRecordIdsToMergedFileVersion(mergedVersionBuilder, readWriteQueue, cancellationTokenSource);

                    try
                    {
                        // Blocks until both the producer and the consumer finish, so the queue is
                        // not disposed while either task still uses it.
                        Task.WaitAll(readRecordIdsTask, writeRecordIdsTask);
                        _logger.Debug("New file version has been successfully written");
                    }
                    catch (AggregateException ex)
                    {
                        // When only the linked source was canceled and the caller's token was not,
                        // the cancellation started inside the merge. The other task's
                        // OperationCanceledExceptions are then dropped, and only the real failures
                        // are rethrown.
                        if (!CancellationToken.IsCancellationRequested && cancellationTokenSource.IsCancellationRequested)
                        {
                            var innerExceptions = ex.Flatten().InnerExceptions.Where(innerException => !(innerException is OperationCanceledException));
                            throw new AggregateException(innerExceptions);
                        }
                        
                        // A cancellation by the caller, or a failure without an internal cancel,
                        // is rethrown unchanged.
                        throw;
                    }
                }
            }
        }

        private Task StartReadRecordIdsFromIndex(IFileVersionIndexReader fileVersionIndexReader, RecordIdsPortionCollection target, CancellationTokenSource cancellationTokenSource)
        {
            // Uses the linked token, so the task does not start if the pipeline is already
            // canceled.
            return Task.Factory.StartNew(() => ReadRecordIdsFromIndex(fileVersionIndexReader, target, cancellationTokenSource), cancellationTokenSource.Token);
        }

        private void ReadRecordIdsFromIndex(IFileVersionIndexReader fileVersionIndexReader, RecordIdsPortionCollection target, CancellationTokenSource cancellationTokenSource)
        {
            // A new portion reader is built on each call using the shared buffer service.
            var portionReader = new RecordIdsPortionReader(BufferService);
            portionReader.ReadRecordIdsFromIndex(fileVersionIndexReader, target, cancellationTokenSource);
        }

        private Task StartWriteRecordIdsToMergedFileVersion(IFileVersionBuilder mergedVersionBuilder, RecordIdsPortionCollection readWriteQueue, CancellationTokenSource cancellationTokenSource)
        {
            return Task.Factory.StartNew(() => WriteRecordIdsToMergedFileVersion(mergedVersionBuilder, readWriteQueue, cancellationTokenSource), cancellationTokenSource.Token);
        }
        
        private IFileVersionInternal WriteFileVersionMetadataAndCommit(IFileVersionBuilderBase mergedVersionBuilder)
        {
            // Holds the inverse of the loop result. The branch below runs only when the loop did
            // not write a header to the builder, and then it writes the adjusted header of the
            // newest version to the committed version.
            bool volumeImageHeaderWritten = !WriteFileVersionMetadata(mergedVersionBuilder);
            var mergedFileVersion = (IFileVersionInternal) mergedVersionBuilder.Commit();

            if (volumeImageHeaderWritten)
            {
                var fileVersionVolumeImageHeader = NewestFileVersionToMerge.ReadCustomMetadata<VolumeImageHeader>("header");
                UpdateVolumeImageHeader(fileVersionVolumeImageHeader);
                mergedFileVersion.WriteCustomMetadata("header", fileVersionVolumeImageHeader);
            }

            // Size, creation time and epochs are set after the commit on the committed version.
            // Reading the size queries the chain reader.
            mergedFileVersion.SetSize(MergedFileVersionSize);
            mergedFileVersion.SetCreationTime(NewestFileVersionToMerge.Created);
            mergedFileVersion.AddMergedEpochs(MergedEpochs);
            // Flush runs last, after size, creation time and epochs have all been set.
            mergedFileVersion.Flush();

            return mergedFileVersion;
        }

        /// <summary>
        /// Copies every custom metadata key of the newest version. Null values are logged and
        /// skipped. The header is adjusted before it is written, and the return value tells whether
        /// a header was written.
        /// </summary>
        private bool WriteFileVersionMetadata(ICustomMetadata mergedVersionBuilder)
        {
            bool volumeImageHeaderWritten = false;
            var metadataKeys = NewestFileVersionToMerge.GetCustomMetadataKeys();

            foreach (var key in metadataKeys)
            {
                var metadataObject = NewestFileVersionToMerge.ReadCustomMetadata<object>(key);
                if (metadataObject != null)
                {
                    if (key == "header")
                    {
                        var volumeImageHeader = UpdateVolumeImageHeader((VolumeImageHeader) metadataObject);
                        mergedVersionBuilder.WriteCustomMetadata("header", volumeImageHeader);
                        volumeImageHeaderWritten = true;
                    }
                    else
                    {
                        mergedVersionBuilder.WriteCustomMetadata(key, metadataObject);
                    }
                }
                else
                {
                    _logger.Warn("Custom metadata for key '{0}' is not available in file version number '{1}'", key, NewestFileVersionToMerge.Number);
                }
            }

            return volumeImageHeaderWritten;
        }

        /// <exception cref="InvalidOperationException">Thrown when the oldest file version has no volume image header.</exception>
        private VolumeImageHeader UpdateVolumeImageHeader(VolumeImageHeader header)
        {
            // The oldest version must have a header. Without one, the merge fails here.
            VolumeImageHeader oldestFileVersionHeader = OldestFileVersionToMerge.ReadCustomMetadata<VolumeImageHeader>("header");
            if (oldestFileVersionHeader == null)
            {
                throw new InvalidOperationException(RepositoriesLocalization.ErrorReadingVolumeImageHeaderMetadata);
            }

            // Changes the passed header in place and returns the same object. The writable id is
            // cleared, and the previous image number is taken from the oldest version, so the
            // merged image points to what preceded the whole chain.
            header.ReplayInfo.WritableVersionId = 0;
            header.ReplayInfo.PreviousImageNumber = oldestFileVersionHeader.ReplayInfo.PreviousImageNumber;
            return header;
        }

        private ICollection<IFileVersionInternal> SortFileVersions()
        {
            _logger.Debug("Starting sorting of '{0}' file versions", _fileVersionsToMerge.Count());

            List<IFileVersionInternal> sortedFileVersionsToMerge = new List<IFileVersionInternal>();
            List<IFileVersionInternal> fileVersionsToMerge = _fileVersionsToMerge.ToList();

            // Starts from the version that has no parent object. If there is none, every version
            // whose parent is outside the input set is taken as a start, and there may be several.
            var firstFileVersion = _fileVersionsToMerge.FirstOrDefault(x => x.ParentVersion == null);
            if (firstFileVersion == null)
            {
                foreach (var child in _fileVersionsToMerge.Where(x => !_fileVersionsToMerge.Any(y => x.ParentVersion == y)))
                {
                    sortedFileVersionsToMerge.Add(child);
                    fileVersionsToMerge.Remove(child);
                }
            }
            else
            {
                sortedFileVersionsToMerge.Add(firstFileVersion);
                fileVersionsToMerge.Remove(firstFileVersion);
            }

            // Each pass appends an input that is a child of the last appended version. First
            // throws InvalidOperationException when no remaining input is such a child.
            while (fileVersionsToMerge.Any())
            {
                var next = fileVersionsToMerge.First(x => sortedFileVersionsToMerge.Last().ChildVersions.Any(y => y == x));
                fileVersionsToMerge.Remove(next);
                sortedFileVersionsToMerge.Add(next);
            }

            // The list is built oldest-first and then reversed, so index 0 holds the newest
            // version.
            sortedFileVersionsToMerge.Reverse();
            _logger.Debug("Got sorted file versions. The oldest created '{0}' number '{1}'. The newest created '{2}' number '{3}'", sortedFileVersionsToMerge.Last().Created, sortedFileVersionsToMerge.Last().Number, sortedFileVersionsToMerge.First().Created, sortedFileVersionsToMerge.First().Number);

            // Wrapped read-only so that callers cannot reorder the list that the newest and oldest
            // lookups depend on.
            ICollection<IFileVersionInternal> fileVersions = new ReadOnlyCollection<IFileVersionInternal>(sortedFileVersionsToMerge);
            return fileVersions;
        }

        /// <summary>
        /// Sums the base index file size rounded up to blocks, the base entry count, the
        /// incremental block counts, and the base entry count again. For example, an 81,920-byte
        /// index (10 blocks), 300 entries and versions of 819,200 and 409,600 bytes (100 + 50) give
        /// 10 + 300 + 150 + 300 = 760.
        /// </summary>
        private ulong CalculateTotalBlocksToProcess()
        {
            ulong totalBlocks = 0;

            if (HasBaseFileVersionToMerge)
            {
                using (IRpfsFile indexFile = RepositoryInternal.Volume.RecoveryPointFileSystem.Open(BaseFileVersionToMerge.Specification.IndexRpfsFileId))
                {
                    totalBlocks += (indexFile.GetSize() + 8192UL - 1)/8192UL;
                }

                using (IFileVersionIndexReader baseIndexChainReader = IndexManager.OpenIndexForRead(BaseFileVersionToMerge.Specification.IndexRpfsFileId))
                {
                    totalBlocks += baseIndexChainReader.CountEntries();
                }
            }

            // Integer division drops a partial block in each version, so a VersionSize of 10,000
            // counts as 1 block.
            IncrementalVersionsSize = SortedFileVersionsToMerge.Where(fv => !ReferenceEquals(fv, BaseFileVersionToMerge)).Aggregate(
                (ulong) 0, (current, fileVersionInternal) => current + fileVersionInternal.VersionSize/8192UL);

            totalBlocks += IncrementalVersionsSize;

            if (HasBaseFileVersionToMerge)
            {
                using (IFileVersionIndexReader fileVersionIndexReader = IndexManager.OpenIndexForRead(BaseFileVersionToMerge.Specification.IndexRpfsFileId))
                {
                    BaseIndexFileSize = fileVersionIndexReader.CountEntries();
                    totalBlocks += BaseIndexFileSize;
                }
            }

            return totalBlocks;
        }

        /// <summary>
        /// Adapts the clone callback, which takes only a byte count, to the progress callback,
        /// tagging the report with the clone phase.
        /// </summary>
        private void ReportProgressWhileCloningIndexFile(ulong bytesDone)
        {
            if (IsProgressMonitored)
            {
                ReportProgress(bytesDone, RollupPhase.CloneBaseIndexFile);
            }
        }
    }
}
