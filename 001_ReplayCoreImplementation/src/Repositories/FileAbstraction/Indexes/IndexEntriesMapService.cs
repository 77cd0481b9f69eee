/*
 * Builds and caches maps from volume blocks to index records: one cache serves DVM file-version
 * index files and one serves backup-based snapshots, each keyed by a string made from the inputs.
 * Each map is loaded once per key on a task stored in a ConcurrentDictionary, so concurrent
 * callers with the same key wait on the same load. The GetAndRetain methods also call Retain on
 * the result; the Build methods do not. Each map is built with a callback to the matching Release
 * method, which removes and disposes it once its RefCount is zero or below. Initialize must run
 * before any other call, because it creates the snapshot helper and clears maps left under the
 * configured mount map path.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Replay.Common.Contracts;
using Replay.Common.Contracts.BootCdBuilder.Exceptions;
using Replay.Common.Containers.Contracts.Buffers;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Contracts.Repositories;
using Replay.Core.Implementation.Backup;
using Replay.Core.Implementation.Backup.Reader;
using Replay.Core.Implementation.BackupStorage;
using Replay.Core.Implementation.RecoveryPoints;
using Replay.Core.Implementation.RecoveryPoints.ImplementationDependent.BackupStorage;
using Replay.Core.Implementation.RecoveryPoints.ImplementationDependent.Dvm;
using Replay.Core.Implementation.Utilities.Storage;
using Replay.Logging;
using Replay.ServiceHost.Contracts.Configuration;
using Replay.ServiceHost.Implementation.Services;
using Replay.Localization.Base.Contracts;

namespace Replay.Core.Implementation.Repositories.FileAbstraction.Indexes
{
    [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling", Justification = "it's ok")]
    [SuppressMessage("Microsoft.Naming", "CA1710:IdentifiersShouldHaveCorrectSuffix", Justification = "This is rather a map than a dictionary")]
    public class IndexEntriesMapService : ConfigurableService<IndexEntriesMapServiceConfiguration>, IIndexEntriesMapService
    {
        private const string ServiceConfigurationName = "IndexEntriesMapService";

        /// <summary>
        /// The largest number of backup index entries read in one ReadEntries call. For example, a
        /// reader with 100000 entries is read as 40000, 40000 and 20000.
        /// </summary>
        private const int IndexReadBufferCount = 40000;
        private readonly IBackupBasedVolumeSnapshotHelperFactory _backupBasedVolumeSnapshotHelperFactory;
        private readonly ICircularBufferFactory _circularBufferFactory;
        private readonly IFreeSpaceRetrieverFactory _freeSpaceRetrieverFactory;
        private readonly IRepositoriesProvider _repositoriesProvider;

        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();
        /// <summary>
        /// File-based maps by the key from GetKeyFromFileVersions. The values are tasks, so
        /// GetOrAdd stores the load itself, and a second caller with the same key waits on that
        /// load instead of starting its own.
        /// </summary>
        private readonly ConcurrentDictionary<string, Task<FileBasedIndexEntriesMap>> _indexMaps = new ConcurrentDictionary<string, Task<FileBasedIndexEntriesMap>>();

        /// <summary>
        /// Backup-based maps by the key from GetKeyFromBackupSnapshot, stored as tasks for the same
        /// reason as _indexMaps.
        /// </summary>
        private readonly ConcurrentDictionary<string, Task<BackupBasedIndexEntriesMap>> _backupIndexMaps = new ConcurrentDictionary<string, Task<BackupBasedIndexEntriesMap>>();
        /// <summary>
        /// Created in Initialize rather than in the constructor. It supplies the backup index file
        /// readers, and Dispose clears its temp data.
        /// </summary>
        private IBackupBasedVolumeSnapshotHelper _backupBasedVolumeSnapshotHelper;
        /// <summary>
        /// GetOrBuildMap holds the read lock across lookup, load and Retain, and
        /// ReleaseMapForIndexEntries holds the write lock while removing. A map therefore cannot be
        /// removed between being fetched and being retained.
        /// </summary>
        private ReaderWriterLockSlim _retainReleaseLocker = new ReaderWriterLockSlim();
        /// <summary>
        /// Plays the same role as _retainReleaseLocker, for _backupIndexMaps.
        /// </summary>
        private ReaderWriterLockSlim _retainBackupReleaseLocker = new ReaderWriterLockSlim();

        public IndexEntriesMapService(IBackupBasedVolumeSnapshotHelperFactory backupBasedVolumeSnapshotHelperFactory, ICircularBufferFactory circularBufferFactory, IConfigurationService configurationService,
            IFreeSpaceRetrieverFactory freeSpaceRetrieverFactory, IRepositoriesProvider repositoriesProvider) : base(configurationService, ServiceConfigurationName, true)
        {
            _circularBufferFactory = circularBufferFactory;
            _freeSpaceRetrieverFactory = freeSpaceRetrieverFactory;
            _repositoriesProvider = repositoriesProvider;
            _backupBasedVolumeSnapshotHelperFactory = backupBasedVolumeSnapshotHelperFactory;
        }

        public override void Initialize()
        {
            base.Initialize();
            _backupBasedVolumeSnapshotHelper = _backupBasedVolumeSnapshotHelperFactory.Create();
            IndexEntriesMapServiceConfiguration configuration = ReadConfiguration();
            // Removes maps left under MountMapPath, where file-based maps are created, before any
            // new map is built there.
            FileBasedIndexEntriesMap.ClearAllMaps(configuration.MountMapPath);
        }

        public IIndexEntriesMap GetAndRetainMap(IEnumerable<ulong> incrementalIndexFileIds, ulong baseIndexFileId, IFileVersionIndexManager fileVersionIndexManager, ulong totalCapacity,
            bool isWritable)
        {
            // ToArray turns the ids into a list that can be read more than once: once for the key
            // (first and last id) and again in LoadIndexes. The caller gets one retained reference
            // and has no progress reporting or cancellation.
            return GetOrBuildMap(incrementalIndexFileIds.ToArray(), baseIndexFileId, fileVersionIndexManager, totalCapacity, true, isWritable, null, CancellationToken.None);
        }

        public BackupBasedIndexEntriesMap GetAndRetainBackupBasedMap(BackupBasedVolumeSnapshot snapshot, bool includePreviousWrites, bool isWritable)
        {
            // The retained variant of the backup path. It has no progress reporting or
            // cancellation.
            return GetOrBuildBackupIndex(snapshot, null, CancellationToken.None, true, includePreviousWrites, isWritable);
        }

        public IIndexEntriesMap BuildMap(IVolumeImage volumeImage, bool includePreviousWrites, bool isWritable, ProgressCallback progressCallback, CancellationToken cancellationToken)
        {
            // The repository must be a DVM repository and the image an internal image; otherwise
            // an ArgumentException is thrown.
            var volumeManager = _repositoriesProvider.AllRepositories[volumeImage.RepositoryId] as IDvmRepositoryInternal;
            var image = volumeImage as IVolumeImageInternal;
            if (volumeManager == null || image == null)
            {
                throw new ArgumentException("Cannot build index entries map since specified arguments are not correct.");
            }

            IFileVersionIndexManager fileVersionIndexManager = volumeManager.FileVersionIndexManager;

            var dvmBasedVolumeSnapshot = image.VolumeSnapshot as DvmBasedVolumeSnapshot;
            if (dvmBasedVolumeSnapshot == null)
            {
                throw new NotImplementedException("This functionality is for DVM-based repositories. Sorry.");
            }

            IFileVersionInternal fileVersion = dvmBasedVolumeSnapshot.FileVersion;

            IEnumerable<IVolumeImage> volumeImages = volumeImage.GetImageChain();
            // Collects the index file id of each image in the chain, in chain order. Every image
            // in the chain is cast to DvmBasedVolumeSnapshot.
            var indexRpfsFilesIds = volumeImages.Cast<IVolumeImageInternal>().Select(x => (x.VolumeSnapshot as DvmBasedVolumeSnapshot).FileVersion.Specification.IndexRpfsFileId).ToList();

            // Treats the last id of the chain as the base and removes it, leaving only incremental
            // ids. After this the base id only enters the cache key. For example, chain ids [12,
            // 8, 3] give base 3 and incrementals [12, 8]. An empty chain gives base 0.
            ulong baseIndexFileId = indexRpfsFilesIds.LastOrDefault();
            indexRpfsFilesIds.Remove(baseIndexFileId);

            // With previous writes, the writable version's index goes first, so in LoadIndexes its
            // entries are set unconditionally and win over the rest of the chain. Its
            // TotalCapacity also becomes the map's capacity. For example, [12, 8] becomes [W, 12,
            // 8].
            if (includePreviousWrites && dvmBasedVolumeSnapshot.WritableFileVersion != null)
            {
                fileVersion = dvmBasedVolumeSnapshot.WritableFileVersion;
                indexRpfsFilesIds.Insert(0, fileVersion.Specification.IndexRpfsFileId);
            }
            
            // The map is not retained. It is still cached under its key, but the caller takes no
            // reference on it.
            return GetOrBuildMap(indexRpfsFilesIds, baseIndexFileId, fileVersionIndexManager, fileVersion.TotalCapacity, false, isWritable, progressCallback, cancellationToken);
        }

        public IIndexEntriesMapBase BuildBackupBasedMap(BackupBasedVolumeSnapshot snapshot, bool includePreviousWrites, bool isWritable, ProgressCallback progressCallback,
            CancellationToken cancellationToken)
        {
            // The map is not retained; progress reporting and cancellation are passed through to
            // the load.
            return GetOrBuildBackupIndex(snapshot, progressCallback, cancellationToken, false, includePreviousWrites, isWritable);
        }

        protected override void Dispose(bool disposing)
        {
            // Clears the helper's temp data before the locks are disposed. Each lock is set to
            // null so that a second Dispose skips it.
            _backupBasedVolumeSnapshotHelper.ClearAllTempData();
            if (_retainReleaseLocker != null)
            {
                _retainReleaseLocker.Dispose();
                _retainReleaseLocker = null;
            }
            if (_retainBackupReleaseLocker != null)
            {
                _retainBackupReleaseLocker.Dispose();
                _retainBackupReleaseLocker = null;
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// Nothing to apply here, because both load methods call ReadConfiguration on each build,
        /// so a changed mount path reaches maps built later.
        /// </summary>
        protected override void ApplyConfiguration(IndexEntriesMapServiceConfiguration oldConfiguration, IndexEntriesMapServiceConfiguration newConfiguration)
        {
        }

        private BackupBasedIndexEntriesMap GetOrBuildBackupIndex(BackupBasedVolumeSnapshot snapshot, ProgressCallback progressCallback, CancellationToken cancellationToken,
            bool isRetainIndexEntriesMap, bool includePreviousWrites, bool isWritable)
        {
            // The key includes includePreviousWrites and isWritable, so one snapshot can have up
            // to four cached maps.
            string key = GetKeyFromBackupSnapshot(snapshot, includePreviousWrites, isWritable);

            return GetOrBuildBackupBasedMap(snapshot, key, isRetainIndexEntriesMap, includePreviousWrites, progressCallback, cancellationToken);
        }

        private void ReleaseMapForIndexEntries(string key)
        {
            // A cheap check outside the lock. It avoids taking the write lock when the key is
            // gone, the load is still running, or the map is retained.
            if (!AbleToTryRemove(key))
                return;

            _retainReleaseLocker.EnterWriteLock();
            try
            {
                Task<FileBasedIndexEntriesMap> indexEntriesMap;
                // RefCount is checked again under the write lock, because a GetOrBuildMap may have
                // retained the map between the check above and EnterWriteLock. The write lock is
                // only granted after every such reader has left.
                if (_indexMaps.TryGetValue(key, out indexEntriesMap))
                {
                    FileBasedIndexEntriesMap map = indexEntriesMap.Result;
                    if (map.RefCount <= 0)
                    {
                        // Removal and Dispose both happen under the write lock, so the next
                        // request for this key builds a fresh map.
                        _indexMaps.TryRemove(key, out indexEntriesMap);
                        map.Dispose();
                    }
                }
            }
            finally
            {
                _retainReleaseLocker.ExitWriteLock();
            }
        }

        private void ReleaseMapForBackupIndexEntries(string key)
        {
            // Same pre-check as in ReleaseMapForIndexEntries, for the backup cache.
            if (!AbleTryToRemoveBackupMap(key))
                return;

            _retainBackupReleaseLocker.EnterWriteLock();
            try
            {
                Task<BackupBasedIndexEntriesMap> indexEntriesMap;
                if (_backupIndexMaps.TryGetValue(key, out indexEntriesMap))
                {
                    BackupBasedIndexEntriesMap map = indexEntriesMap.Result;
                    // Re-checked under the write lock for the same reason as in
                    // ReleaseMapForIndexEntries.
                    if (map.RefCount < 1)
                    {
                        _backupIndexMaps.TryRemove(key, out indexEntriesMap);
                        map.Dispose();
                    }
                }
            }
            finally
            {
                _retainBackupReleaseLocker.ExitWriteLock();
            }
        }

        private IIndexEntriesMap GetOrBuildMap(IList<ulong> incrementalIndexFileIds, ulong baseIndexFileId, IFileVersionIndexManager fileVersionIndexManager, ulong totalCapacity, bool isRetainIndexEntriesMap,
            bool isWritable, ProgressCallback progressCallback, CancellationToken cancellationToken)
        {
            string key = GetKeyFromFileVersions(incrementalIndexFileIds, baseIndexFileId, fileVersionIndexManager.Repository.Id, isWritable);

            _retainReleaseLocker.EnterReadLock();
            try
            {
                // The load runs on the thread pool. The progress callback and cancellation token
                // belong to whichever call stored the task; later callers with the same key get
                // its result without their own progress or cancellation.
                Task<FileBasedIndexEntriesMap> task = _indexMaps.GetOrAdd(key,
                    _ =>
                        Task.Factory.StartNew(
                            () => LoadIndexes(fileVersionIndexManager, incrementalIndexFileIds, key, totalCapacity, progressCallback, cancellationToken)));
                // Result blocks while the read lock is held, so any release in this cache waits
                // until this load finishes. A failed load surfaces here as an AggregateException.
                FileBasedIndexEntriesMap indexEntries = task.Result;
                if (isRetainIndexEntriesMap)
                {
                    indexEntries.Retain();
                }
                return indexEntries;
            }
            catch (Exception exception)
            {
                _logger.ErrorException(exception, "Unable to create index entries map.");
                // On failure, including cancellation, the stored task is removed. The next call
                // for this key then loads again instead of receiving the faulted task.
                _indexMaps.TryRemove(key, out Task<FileBasedIndexEntriesMap> task);
                throw;
            }
            finally
            {
                _retainReleaseLocker.ExitReadLock();
            }
        }

        private BackupBasedIndexEntriesMap GetOrBuildBackupBasedMap(BackupBasedVolumeSnapshot snapshot, string key, bool isRetainIndexEntriesMap, bool includePreviousWrites,
            ProgressCallback progressCallback, CancellationToken cancellationToken)
        {
            _retainBackupReleaseLocker.EnterReadLock();
            try
            {
                // Unlike GetOrBuildMap, the token is also passed to StartNew, so a token that is
                // already cancelled stops the load from starting and Result throws.
                Task<BackupBasedIndexEntriesMap> task = _backupIndexMaps.GetOrAdd(key,
                    _ =>
                        Task.Factory.StartNew(
                            () => LoadBackupIndexes(snapshot, includePreviousWrites, key, progressCallback, cancellationToken), cancellationToken));
                BackupBasedIndexEntriesMap indexEntries = task.Result;
                if (isRetainIndexEntriesMap)
                {
                    indexEntries.Retain();
                }
                return indexEntries;
            }
            catch (Exception exception)
            {
                _logger.ErrorException(exception, "Unable to create index entries map.");
                // Drops the faulted or cancelled task so a later call can rebuild it.
                _backupIndexMaps.TryRemove(key, out Task<BackupBasedIndexEntriesMap> task);
                throw;
            }
            finally
            {
                _retainBackupReleaseLocker.ExitReadLock();
            }
        }

        private static string GetKeyFromBackupSnapshot(BackupBasedVolumeSnapshot snapshot, bool includePreviousWrites, bool isWritable)
        {
            string suffix = isWritable ? "_W" : string.Empty;

            // The key is made of agent, volume and backup epoch, followed by repository id, the
            // includePreviousWrites flag and, for writable maps, the "_W" suffix.
            return SafeFormatter.Format(CultureInfo.InvariantCulture, "{0}:{1}:{2}_{3}_{4}{5}", snapshot.AgentId, snapshot.VolumeId, snapshot.BackupInfo.VolumeImageBackupSummary.EpochNumber,
                snapshot.RepositoryId, includePreviousWrites, suffix);
        }

        private static string GetKeyFromFileVersions(IList<ulong> incrementalIndexFileIds, ulong baseIndexFileId, Guid repositoryId, bool isWritable)
        {
            string suffix = isWritable ? "_W" : string.Empty;

            // Only the first and last incremental ids enter the key. For example, repository G,
            // base 3, incrementals [12, 9, 8] and writable give G_3_12_8_W. An empty list gives 0
            // for both ids.
            return SafeFormatter.Format(CultureInfo.InvariantCulture, "{0}_{1}_{2}_{3}{4}", repositoryId, baseIndexFileId, incrementalIndexFileIds.FirstOrDefault(), incrementalIndexFileIds.LastOrDefault(), suffix);
        }


        [SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope", Justification = "callers are supposed to dispose")]
        private FileBasedIndexEntriesMap LoadIndexes(IFileVersionIndexManager fileVersionIndexManager, IEnumerable<ulong> incrementalIndexFileIds, string key, ulong volumeTotalCapacity, ProgressCallback progressCallback, CancellationToken cancellationToken)
        {
            FileBasedIndexEntriesMap indexEntries = null;
            var fileIdList = incrementalIndexFileIds.ToList();
            var indexReaders = new IFileVersionIndexReader[fileIdList.Count()];
            var totalIndexEntryCount = 0L;
            ulong entriesProcessed = 0;
            try
            {
                cancellationToken.ThrowIfCancellationRequested();

                _logger.Debug("Opening {0} index files for read", fileIdList.Count());
                // Readers are opened in parallel, up to twice the processor count. Each iteration
                // writes only its own slot, and the count is summed with Interlocked.Add because
                // iterations run concurrently.
                var parallelOption = new ParallelOptions { MaxDegreeOfParallelism = 2 * Environment.ProcessorCount };
                Parallel.For(0, fileIdList.Count, parallelOption,
                    iter =>
                    {
                        // Throws if the file is a base index. Slots for readers that were never
                        // opened stay null, and DisposeReaders skips them.
                        IFileVersionIndexReader reader = RetrieveIncrementalReader(fileVersionIndexManager, fileIdList[iter]);
                        indexReaders[iter] = reader;
                        Interlocked.Add(ref totalIndexEntryCount, (long)reader.CountEntries());
                    }); 
                _logger.Debug("Total index entries count = {0}", totalIndexEntryCount);

                var config = ReadConfiguration();
                // The map's release callback captures the key, so a release removes exactly this
                // cache entry.
                indexEntries = new FileBasedIndexEntriesMap(() => ReleaseMapForIndexEntries(key), volumeTotalCapacity, config.MountMapPath);

                cancellationToken.ThrowIfCancellationRequested();

                _logger.Debug("Loading indexes from each index file");

                // Volume capacity in 8192-byte blocks, rounded up. For example, 20000 bytes gives
                // ceil(2.44) = 3.
                var capacityInBlocks = (ulong)Math.Ceiling((decimal)volumeTotalCapacity / 8192m);
                for (int i = 0; i < indexReaders.Length; i++)
                {
                    // The first reader sets every block, overwriting. Later readers only add
                    // blocks that are still absent and no greater than capacityInBlocks, so the
                    // earliest reader in the list wins. The bounds check applies only to the later
                    // readers.
                    bool firstIndexReader = (i == 0);
                    indexReaders[i].ForEachIndexEntry(
                        (block, recordId) =>
                            {
                                cancellationToken.ThrowIfCancellationRequested();
                                if (firstIndexReader)
                                {
                                    indexEntries[block] = recordId;
                                }
                                else
                                {
                                    // skip blocks out of volume bounds
                                    if (block <= capacityInBlocks)
                                    {
                                        // try to add key if it's absent
                                        indexEntries.TryAdd(block, recordId);
                                    }
                                }
                                // Progress is reported per entry, against the total counted while
                                // opening.
                                progressCallback?.Invoke(++entriesProcessed, (ulong)totalIndexEntryCount);
                            });
                } 

                _logger.Debug("Done loading indexes from each index file");

                return indexEntries;
            }
            catch
            {
                // A partly built map is disposed on failure. The readers are disposed in finally
                // either way.
                if (indexEntries != null)
                {
                    indexEntries.Dispose();
                }
                throw;
            }
            finally
            {
                // Disposing runs on a background task, so returning or throwing does not wait for
                // it.
                DisposeReaders(indexReaders);
            }
        }

        private static void DisposeReaders(IEnumerable<IFileVersionIndexReader> indexReaders)
        {
            // Fire-and-forget: the caller never sees an exception thrown while disposing a reader.
            Task.Factory.StartNew(() =>
                                      {
                                          foreach (IFileVersionIndexReader reader in indexReaders.Where(reader => reader != null))
                                          {
                                              reader.Dispose();
                                          }
                                      });
        }

        private static IFileVersionIndexReader RetrieveIncrementalReader(IFileVersionIndexManager fileVersionIndexManager,ulong fileId)
        {
            IFileVersionIndexReader reader = fileVersionIndexManager.OpenIndexForReadPart(fileId);
            // A base reader is disposed before throwing, so no opened reader escapes this method.
            // Every id passed must name an incremental index.
            if (reader is BaseFileVersionIndexReader)
            {
                reader.Dispose();
                throw new ArgumentException(RepositoriesLocalization.AllIndexFilesShouldBeIncremental, nameof(fileId));
            }
            return reader;
        }

        [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling", Justification = "Fine")]
        [SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope", Justification = "Ok")]
        private BackupBasedIndexEntriesMap LoadBackupIndexes(BackupBasedVolumeSnapshot snapshot, bool includePreviousWrites, string key, ProgressCallback progressCallback, CancellationToken cancellationToken)
        {
            IndexEntriesMapServiceConfiguration config = ReadConfiguration();
            IFreeSpaceRetriever fsr = _freeSpaceRetrieverFactory.CreateWinApiRetriever();
            // Free space at the mount map path, passed to the map's constructor.
            ulong freeSpaceOnDisk = fsr.GetAvailableFreeSpaceOn(config.MountMapPath);
            
            // Byte size of one entry. It turns entry counts into read positions.
            int indexMetadataSize = Marshal.SizeOf(typeof(IndexEntryMetadata));

            var indexEntries = new BackupBasedIndexEntriesMap(
                () => ReleaseMapForBackupIndexEntries(key),
                (long) snapshot.BackupInfo.VolumeImageBackupSummary.TotalCapacity,
                config.MountMapPath,
                (long) freeSpaceOnDisk,
                _circularBufferFactory);
            
            // Maps each index reader to its data file number. The sum of their counts is the
            // progress total.
            IDictionary<IIndexFileReader<IndexEntry>, int> readers = _backupBasedVolumeSnapshotHelper.CreateIndexFileReaders(snapshot, includePreviousWrites, snapshot.Repository.Configuration.Locations);
            long numberOfIndexEntriesAll = readers.Keys.Sum(x => x.EntriesCount);
            long totalRecordsConsumed = 0;

            try
            {
                _logger.Debug("Start building map index file for all readers");
                // Readers are taken by ElementAt in the dictionary's enumeration order, so index 0
                // is whichever reader enumerates first.
                for (int readerIndex = 0; readerIndex < readers.Count; readerIndex++)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // Each reader must read IndexEntryMetadata; otherwise an
                    // ArchiveStructureException is thrown and the catch disposes the map.
                    var reader = readers.ElementAt(readerIndex).Key as IIndexFileReader<IndexEntryMetadata>;
                    if (reader == null)
                    {
                        throw new ArchiveStructureException("Index file has incorrect format");
                    }
                    int currentFileNumber = readers.ElementAt(readerIndex).Value;

                    long numberOfIndexEntries = reader.EntriesCount;
                    long startReadPosition = 0;
                    while (true)
                    {
                        List<IndexEntryMetadata> indexList;
                        // Stops on a reader with no entries, or once the last chunk has been read.
                        if (numberOfIndexEntries == 0)
                            break;

                        if (numberOfIndexEntries > IndexReadBufferCount)
                        {
                            // For a full chunk, the position advances by the bytes actually
                            // returned. For example, 40000 entries advance it by 40000 times
                            // indexMetadataSize. The remaining count drops by the same number of
                            // entries.
                            indexList = reader.ReadEntries(startReadPosition, IndexReadBufferCount).ToList();
                            startReadPosition += indexList.Count*indexMetadataSize;
                            numberOfIndexEntries -= indexList.Count;
                        }
                        else
                        {
                            // The final chunk takes all remaining entries and ends the loop.
                            indexList = reader.ReadEntries(startReadPosition, (int) numberOfIndexEntries).ToList();
                            numberOfIndexEntries = 0;
                        }

                        totalRecordsConsumed += indexList.Count;

                        foreach (IndexEntryMetadata indexEntry in indexList)
                        {
                            // Records the data file number this reader came from, alongside the
                            // entry's location, metadata and block.
                            var mappedIndexEntryMetadata = new MappedIndexEntryMetadata
                            {
                                DataFileNumber = currentFileNumber,
                                FileLocation = indexEntry.FileLocation,
                                RecordMetadata = indexEntry.RecordMetadata,
                                VolumeBlockOffset = indexEntry.VolumeBlockOffset
                            };

                            // With previous writes, the first reader's entries overwrite.
                            // Otherwise, and for later readers, TryAdd keeps the first entry
                            // stored for each block.
                            if (includePreviousWrites && readerIndex == 0)
                            {
                                indexEntries.Set(indexEntry.VolumeBlockOffset, mappedIndexEntryMetadata);
                            }
                            else
                            {
                                indexEntries.TryAdd(indexEntry.VolumeBlockOffset, mappedIndexEntryMetadata);
                            }
                        }

                        // Progress is reported once per chunk, against the total over all readers.
                        progressCallback?.Invoke((ulong) totalRecordsConsumed, (ulong) numberOfIndexEntriesAll);
                    }
                }
                _logger.Debug("Finished building map index file success");
                return indexEntries;
            }
            catch
            {
                // Only the map is disposed here; the readers are disposed in finally.
                indexEntries.Dispose();
                throw;
            }
            finally
            {
                // Readers are disposed in the background, as in DisposeReaders.
                Task.Factory.StartNew(() =>
                {
                    foreach (var reader in readers.Where(reader => reader.Key != null))
                    {
                        reader.Key.Dispose();
                    }
                });
            }
        }

        /// <summary>
        /// Returns false when the key is absent, the load is still running, or the map has a
        /// positive RefCount. Otherwise the release path may take the write lock and check again.
        /// </summary>
        private bool AbleToTryRemove(string key)
        {
            Task<FileBasedIndexEntriesMap> indexEntriesMap;
            //never done or has a retain
            if (!_indexMaps.TryGetValue(key, out indexEntriesMap)
                || !indexEntriesMap.IsCompleted
                || indexEntriesMap.Result.RefCount > 0)
                return false;
            return true;
        }

        /// <summary>
        /// The same test as AbleToTryRemove, against _backupIndexMaps.
        /// </summary>
        private bool AbleTryToRemoveBackupMap(string key)
        {
            Task<BackupBasedIndexEntriesMap> indexEntriesMap;
            //never done or has a retain
            if (!_backupIndexMaps.TryGetValue(key, out indexEntriesMap)
                || !indexEntriesMap.IsCompleted
                || indexEntriesMap.Result.RefCount > 0)
                return false;
            return true;
        }
    }
}
