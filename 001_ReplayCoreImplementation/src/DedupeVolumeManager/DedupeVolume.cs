namespace Replay.Core.Implementation.DedupeVolumeManager
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using System.Text;
    using System.Threading;
    using System.Threading.Tasks;

    using  Replay.Common.Containers.Contracts.Buffers;
    using Replay.Common.Containers.Implementation.Buffers;
    using Replay.Common.Implementation.TaskParallelLibraryExtensions;
    using Replay.Core.Contracts.DedupeVolumeManager;
    using Replay.Core.NativeWrapper.DedupeVolumeManager;
    using Replay.Localization.Base.Contracts;
    using Replay.Logging;

    using System.Diagnostics.CodeAnalysis;

    using DedupeVolumeManagerException = Replay.Core.Contracts.DedupeVolumeManager.DedupeVolumeManagerException;
    using NativeDedupeVolume = Replay.Core.NativeWrapper.DedupeVolumeManager.DedupeVolume;
    using NativeDedupeVolumeManagerException = Replay.Core.NativeWrapper.DedupeVolumeManager.DedupeVolumeManagerException;

    /// <summary>
    /// .NET wrapper around a libdedupe volume
    /// </summary>
    [SuppressMessage("Microsoft.Maintainability",
        "CA1506:AvoidExcessiveClassCoupling",
        Justification = "I'd rather die")]
    public sealed partial class DedupeVolume : IDedupeVolumeInternal
    {
        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

        /// <summary>
        /// The descriptor
        /// </summary>
        private readonly VolumeDescriptor _descriptor;

        /// <summary>
        /// Recovery point file system of this dedupe volume
        /// </summary>
        private IRecoveryPointFileSystemInternal _recoveryPointFileSystem;

        /// <summary>
        /// Wrapped native volume object
        /// </summary>
        private NativeDedupeVolume _volume;

        /// <summary>
        /// Collection of file systems on this volume
        /// </summary>
        private List<IDedupeFileSystem> _fileSystems;

        /// <summary>
        /// Semaphore restricting the number of in-flight operations to the configured number
        /// </summary>
        private SemaphoreSlim _operationLock;

        /// <summary>
        /// Used to interrupt operations under the lock/to prevent new operations from acquiring the lock once the
        /// volume is unmounted.
        /// </summary>
        private CancellationTokenSource _cancellationTokenSourceForLock = new CancellationTokenSource();

        /// <summary>
        /// Lock object used to serialize mount/unmount operations
        /// </summary>
        private readonly object _mountLock;

        /// <summary>
        /// Initializes a new instance of the <see cref="DedupeVolume"/> class.
        /// </summary>
        /// <param name="descriptor">Volume descriptor</param>
        /// <param name="volume">Wrapped native volume object</param>
        public DedupeVolume(VolumeDescriptor descriptor, NativeDedupeVolume volume)
        {
            // MaxConcurrentOperations is unsigned, so this rejects only zero. A volume that admits
            // no operations could never serve one.
            if (descriptor.MaxConcurrentOperations < 1)
            {
                throw new ArgumentOutOfRangeException(
                    "descriptor",
                    descriptor.MaxConcurrentOperations,
                    DedupeVolumeManagerLocalization.TheMaxConcurrentOperationsPropertyMustBeInteger);
            }

            // A descriptor must describe at least one file system.
            if (descriptor.FileSystems.Count < 1)
            {
                throw new ArgumentException(
                    DedupeVolumeManagerLocalization.TheFileSystemsCollectionMustContainOneFileSystem,
                    "descriptor");
            }

            _descriptor = descriptor;

            _volume = volume;

            // Wrappers are built from the native volume's file systems, not from the descriptor
            // checked above.
            _fileSystems = new List<IDedupeFileSystem>(volume.FileSystems.Select(x => new DedupeFileSystem(this, x)));

            _recoveryPointFileSystem = new RecoveryPointFileSystem(this, new RpfsFileFactory());

            // The semaphore starts full, so all MaxConcurrentOperations slots are free. Its
            // maximum equals the initial count, so over-release throws.
            _operationLock = new SemaphoreSlim((int)descriptor.MaxConcurrentOperations, (int)descriptor.MaxConcurrentOperations);

            _mountLock = new object();
        }

        /// <summary>
        /// Gets a value indicating whether the host dedupe volume is mounted and ready to serve operations.  
        /// </summary>
        public bool IsMounted
        {
            get
            {
                return _volume.Mounted;
            }
        }

        /// <summary>
        /// Gets the number of outstanding operations still being processed on this dedupe volume.
        /// </summary>
        public uint OutstandingOpsCount
        {
            get
            {
                return (uint)_volume.OutstandingOpsCount;
            }
        }

        /// <summary>
        /// Gets the descriptor used to instantiate this dedupe volume.
        /// </summary>
        public VolumeDescriptor Descriptor
        {
            get
            {
                return _descriptor;
            }
        }

        /// <summary>
        /// Gets a collection of file systems hosted on this volume.
        /// </summary>		
        public IEnumerable<IDedupeFileSystem> FileSystems
        {
            get
            {
                // This is a read-only view of the current list. AddFileSystem replaces the list,
                // so a view taken before that call keeps showing the old file systems.
                return _fileSystems.AsReadOnly();
            }
        }

        /// <summary>
        /// Gets the maximum number of concurrent operations that the volume is allowed to process.
        /// </summary>		
        public uint MaxConcurrentOperations
        {
            get
            {
                return _descriptor.MaxConcurrentOperations;
            }
        }

        /// <summary>
        /// Gets the recovery point file system.
        /// </summary>		
        public IRecoveryPointFileSystem RecoveryPointFileSystem
        {
            get
            {
                return _recoveryPointFileSystem;
            }
        }

        /// <summary>
        /// Gets the count of locks remaining on operation lock
        /// </summary>
        public uint OperationLockCount
        {
            // This counts free slots, not busy ones. For example, with 8 configured, 8 means idle
            // and 0 means fully loaded.
            get { return (uint) _operationLock.CurrentCount; }
        }

        internal NativeDedupeVolume NativeDedupeVolume 
        {
            get
            {
                return _volume;
            }
        }

        /// <summary>
        /// Checks if the state of the volume - if absent, throws an exception
        /// </summary>
        public void ThrowIfNotAvailable()
        {
            try
            {
                _volume.ThrowIfNotAvailable();
            }
            catch (DedupeVolumeManagerOfflineException ex)
            {
                // The native offline exception is kept as the inner exception.
                throw new DedupeVolumeOfflineException(ex.Message, ex);
            }
        }

        /// <summary>
        /// Retreives volume statistics
        /// </summary>
        /// <returns></returns>
        public IVolumeStatistics GetStatistics()
        {
            return new VolumeStatistics(_volume.GetStatistics());
        }

        /// <summary>
        /// Updates the statistics object
        /// </summary>
        public void RefreshStatistics()
        {
            try
            {
                _volume.RefreshStatistics();
            }
            catch (NativeDedupeVolumeManagerException ex)
            {
                // Only the native result code and the volume id carry over into the contract
                // exception.
                throw new DedupeVolumeManagerException(
                    ex.Result, 
                    DedupeVolumeManagerLocalization.ErrorRefreshingStatisticsOnVolume, 
                    Descriptor.VolumeId);
            }            
        }

        /// <summary>
        /// Synchronously flushes all volatile hash cache data to the "sweep" level cache and records any volatile 
        /// record reference data to disk and wait for all write operations to be synchronized to stable media.  
        /// </summary>
        public void Flush()
        {
            // Flush holds one ordinary slot, so other operations keep running alongside it, and an
            // Unmount waits for it to finish.
            AcquireOperationLock();

            try
            {
                // Checked after the slot is taken, for the same reason as the record operations.
                if (!_volume.Mounted)
                {
                    throw new DedupeVolumeOfflineException(_volume.Descriptor.VolumeId);
                }

                _volume.Flush();
            }
            catch (NativeDedupeVolumeManagerException ex)
            {
                throw new DedupeVolumeManagerException(
                    ex.Result, 
                    DedupeVolumeManagerLocalization.ErrorFlushingVolume, 
                    Descriptor.VolumeId);
            }
            finally
            {
                ReleaseOperationLock();
            }
        }

        /// <inheritdoc />
        public Task StartRecalculateDeduplicationCache(Action<object, double> progressCallback, object state)
        {
            // The task runs without taking an operation slot.
            var task = Task.Factory.StartNew(() =>
            {
                try
                {
                    _volume.RecalculateDedupCache(progressCallback, state);

                    _logger.Info("Recalculate deduplication cache successful");
                }
                catch (NativeDedupeVolumeManagerException ex)
                {
                    // Thrown inside the task, so the returned task faults with the contract
                    // exception rather than the native one.
                    throw new DedupeVolumeManagerException(
                        ex.Result,
                        DedupeVolumeManagerLocalization.ErrorRecalculateDedupCache,
                        _descriptor.VolumeId);
                }
            });

            // This continuation runs only when the task faults, and it only logs the fault.
            // IgnoreExceptions observes the continuation's own outcome, so its cancellation when
            // the task succeeds is never reported as unobserved.
            task.ContinueWith(antecedent => _logger.ErrorException(antecedent.Exception, "Recalculation deduplication cache task failed"),
                    TaskContinuationOptions.OnlyOnFaulted)
                    .IgnoreExceptions();

            // The original task is returned, so callers still see its fault after it has been
            // logged.
            return task;
        }

        /// <summary>
        /// Synchronously mounts the volume, using the parameters provided as the KeyManager/ID/etc, starting the repairs, etc. 
        /// Mounting is accountable.  
        /// </summary>
        public void Mount()
        {
            // Mount and Unmount share this lock, so the mounted check, token renewal and native
            // call are never interleaved with an unmount.
            lock (_mountLock)
            {
                // Mounting an already-mounted volume is a no-op, so repeated Mount calls are
                // harmless.
                if (_volume.Mounted)
                {
                    return;
                }

                // A token cancelled by an earlier Unmount would make every AcquireOperationLock
                // throw immediately, and that Unmount still holds every slot. The old source is
                // disposed, a fresh one is created and the slots are returned before mounting.
                if (_cancellationTokenSourceForLock.IsCancellationRequested == true)
                {
                    _cancellationTokenSourceForLock.Dispose();
                    _cancellationTokenSourceForLock = new CancellationTokenSource();
                    ReleaseExclusiveLock();
                }

                _logger.Info("Mounting volume {0}", Descriptor.VolumeId);
                
                try
                {
                    _volume.Mount();
                }
                catch (NativeDedupeVolumeManagerException ex)
                {
                    throw new DedupeVolumeManagerException(ex.Result, "Error mounting volume {0}", Descriptor.VolumeId);
                }
            }
        }

        /// <summary>
        /// Synchronously disconnect and unload the volume and all resources associated with it.  This 
        /// function will block until all in flight operations complete.  No new operations will be accepted.  
        /// </summary>
        public void Unmount()
        {
            lock (_mountLock)
            {
                // Unmounting a volume that is not mounted is a no-op.
                if (!_volume.Mounted)
                {
                    return;
                }

                _logger.Info("Unmounting volume {0}", Descriptor.VolumeId);
                
                // CurrentCount is the number of free slots, so this difference is the number of
                // operations still running. For example, 8 configured minus 3 free gives 5 to wait
                // for.
                var operationsAwaitingCompletion = _descriptor.MaxConcurrentOperations - _operationLock.CurrentCount;

                if (operationsAwaitingCompletion > 0)
                {
                    // Logged only when some operations are still running, before the wait in
                    // GetExclusiveLock.
                    _logger.Debug("Waiting for {0} operations to complete", operationsAwaitingCompletion);
                }
                
                try
                {
                    // Waits for every slot with no cancellation token. It returns only after every
                    // in-flight operation has released its slot, and from then on no new operation
                    // can take one.
                    GetExclusiveLock();

                    // Done after all slots are held. Callers still blocked in AcquireOperationLock
                    // are woken with OperationCanceledException instead of waiting forever. After
                    // a successful unmount the slots stay held and the token stays cancelled until
                    // the next Mount, so later acquisitions fail at once rather than block.
                    _cancellationTokenSourceForLock.Cancel();

                    // Open recovery point files are closed before the native volume goes away,
                    // while no operation holds a slot.
                    _recoveryPointFileSystem.CloseOpenRpfsFiles();

                    try
                    {
                        _volume.Unmount();
                    }
                    catch (NativeDedupeVolumeManagerException ex)
                    {
                        throw new DedupeVolumeManagerException(
                            ex.Result,
                            DedupeVolumeManagerLocalization.ErrorUnmountingVolume,
                            Descriptor.VolumeId);
                    }
                }
                catch
                {
                    // Cancel may or may not have run before the failure, so the token is renewed
                    // only when it actually was cancelled.
                    if (_cancellationTokenSourceForLock.IsCancellationRequested == true)
                    {
                        _cancellationTokenSourceForLock.Dispose();
                        _cancellationTokenSourceForLock = new CancellationTokenSource();
                    }

                    // Valid only because GetExclusiveLock completed before the failure. Releasing
                    // the full count while some slots are held elsewhere would push the semaphore
                    // past its maximum.
                    ReleaseExclusiveLock();
                    throw;
                }
            }
        }

        /// <summary>
        /// Reformats all filesystems on the volume.  All data in all filesystems is destroyed.  All filesystems remain 
        /// mounted.  This function must not be called on a file system that is in use.  
        /// </summary>
        public void Reformat()
        {
            // File systems are reformatted in order without a slot or mount check. If one throws,
            // the ones after it are left untouched.
            foreach (var fs in _fileSystems)
            {
                fs.Reformat();
            }
        }

        /// <summary>
        /// Synchronously adds a new filesystem.  The filesystem name in the descriptor must not 
        /// </summary>
        /// <param name="descriptor">filesystem descriptor provided</param>
        public void AddFileSystem(FileSystemDescriptor descriptor)
        {
            AcquireOperationLock();

            try
            {
                if (!_volume.Mounted)
                {
                    throw new DedupeVolumeOfflineException(_volume.Descriptor.VolumeId);
                }

                // The native add happens first. The wrapper list and descriptor below change only
                // if it succeeds.
                NativeDedupeVolume.AddFilesystem(descriptor.ToDfsDescriptor());

                // The whole wrapper list is rebuilt from the native volume so it matches the
                // native set. Earlier wrapper objects are not reused.
                _fileSystems =
                    new List<IDedupeFileSystem>(
                        _volume.FileSystems.Select(x => new DedupeFileSystem(this, x)));

                // The descriptor is updated last, so a failed native add leaves it unchanged.
                _descriptor.FileSystems.Add(descriptor);
            }
            finally
            {
                ReleaseOperationLock();
            }
        }

        /// <summary>
        /// Asynchronously read unique records from the volume as compressed binary. 
        /// </summary>
        /// <param name="dataBuffer">buffer to read record data into</param>
        /// <param name="recordIds">buffer for record IDs to read</param>
        /// <param name="recordSize">maximum record size on disk</param>
        /// <param name="recordCount">the number of records in each buffer, and the correlation between buffer index and context index</param>
        /// <param name="key">crypto key to use for read or null</param>
        /// <param name="state">Caller-supplied data stored in the Task object returned from this operation.  It must be the same object as StartReadRecords would return when its completion callback is run.</param>
        /// <returns>Task associated with this operation.</returns>
        public Task<IReadRecordsResult> StartReadRecords(IBuffer<byte> dataBuffer,
                                                         IBuffer<ulong> recordIds,
                                                         uint recordSize,
                                                         uint recordCount,
                                                         ICryptographicKey key,
                                                         object state)
        {
            // The caller owns the IBuffer instances, so false is passed and the result never frees
            // them.
            return StartReadRecords(dataBuffer, recordIds, recordSize, recordCount, key, state, false);
        }

        /// <summary>
        /// Asynchronously read unique records from the volume as compressed binary. 
        /// </summary>
        /// <param name="dataBuffer">buffer to read record data into</param>
        /// <param name="recordIds">buffer for record IDs to read</param>
        /// <param name="recordSize">maximum record size on disk</param>
        /// <param name="recordCount">the number of records in each buffer, and the correlation between buffer index and context index</param>
        /// <param name="key">crypto key to use for read or null</param>
        /// <param name="state">Caller-supplied data stored in the Task object returned from this operation.  It must be the same object as StartReadRecords would return when its completion callback is run.</param>
        /// <returns>Task associated with this operation.</returns>
        [SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope", Justification = "Tasks are different story")]
        public Task<IReadRecordsResult> StartReadRecords(byte[] dataBuffer,
                                                         ulong[] recordIds,
                                                         uint recordSize,
                                                         uint recordCount,
                                                         ICryptographicKey key,
                                                         object state)
        {
            // Caller arrays are wrapped here, so true is passed, letting the result free these
            // wrappers when it is disposed.
            var dataBufferWrapper = new AdHocBuffer<byte>(dataBuffer);
            var recordIdBufferWrapper = new AdHocBuffer<ulong>(recordIds);

            return StartReadRecords(dataBufferWrapper,
                recordIdBufferWrapper,
                recordSize,
                recordCount,
                key,
                state,
                true);
        }

        /// <summary>
        /// Asynchronously performs a dedupable write to the volume. This operation is atomic and is persisted 
        /// according to the requested mode.  The records and recordCount must match the data.  If out of space, 
        /// the operation will fail.  If starved, the system will write to sweep storage.  This may trigger 
        /// reclamation/unification operations.  
        /// </summary>
        /// <param name="dataBuffer">buffer holding record data</param>
        /// <param name="recordIds">buffer for record IDs</param>
        /// <param name="modes">(compression and) persistence modes for operation</param>
        /// <param name="recordSize">maximum record size</param>
        /// <param name="recordCount">the number of records in each buffer, and the correlation between buffer index and context index</param>
        /// <param name="key">crypto key to use for encryption or null</param>
        /// <param name="state">Caller-supplied data stored in the Task object returned from this operation.  It must be the same object as StartWriteRecords would return when its completion callback is run.</param>
        /// <returns>Task associated with this operation.</returns>
        public Task<IWriteRecordsResult> StartWriteRecords(IBuffer<byte> dataBuffer,
                                                           IBuffer<ulong> recordIds,
                                                           Modes modes,
                                                           uint recordSize,
                                                           uint recordCount,
                                                           ICryptographicKey key,
                                                           object state)
        {
            return StartWriteRecords(dataBuffer, recordIds, modes, recordSize, recordCount, key, state, false);
        }

        /// <summary>
        /// Asynchronously performs a dedupable write to the volume. This operation is atomic and is persisted 
        /// according to the requested mode.  The records and recordCount must match the data.  If out of space, 
        /// the operation will fail.  If starved, the system will write to sweep storage.  This may trigger 
        /// reclamation/unification operations.  
        /// </summary>
        /// <param name="dataBuffer">buffer holding record data</param>
        /// <param name="recordIds">buffer for record IDs</param>
        /// <param name="modes">(compression and) persistence modes for operation</param>
        /// <param name="recordSize">maximum record size</param>
        /// <param name="recordCount">the number of records in each buffer, and the correlation between buffer index and context index</param>
        /// <param name="key">crypto key to use for encryption or null</param>
        /// <param name="state">Caller-supplied data stored in the Task object returned from this operation.  It must be the same object as StartWriteRecords would return when its completion callback is run.</param>
        /// <returns>Task associated with this operation.</returns>
        [SuppressMessage("Microsoft.Reliability",
            "CA2000:Dispose objects before losing scope",
            Justification = "Tasks are different story")]
        public Task<IWriteRecordsResult> StartWriteRecords(
            byte[] dataBuffer,
            ulong[] recordIds,
            Modes modes,
            uint recordSize,
            uint recordCount,
            ICryptographicKey key,
            object state)
        {
            var dataBufferWrapper = new AdHocBuffer<byte>(dataBuffer);
            var recordIdBufferWrapper = new AdHocBuffer<ulong>(recordIds);

            return StartWriteRecords(dataBufferWrapper, recordIdBufferWrapper, modes, recordSize, recordCount, key, state, true);
        }

        /// <summary>
        /// Asynchronously performs a delete of records by record Ids.  Please note that this operation can fail 
        /// if it has a lock conflict on the underlying shards.  
        /// </summary>
        /// <param name="recordIds">buffer containing records to operate on</param>
        /// <param name="recordCount">the number of records in each buffer, and the correlation between buffer index and context index</param>
        /// <param name="state">Caller-supplied data stored in the Task object returned from this operation.  It must be the same object as StartDeleteRecords would return when its completion callback is run.</param>
        /// <returns>Task associated with this operation.</returns>
        public Task<IDeleteRecordsResult> StartDeleteRecords(IBuffer<ulong> recordIds, uint recordCount, object state)
        {
            return StartDeleteRecords(recordIds, recordCount, state, false);
        }

        /// <summary>
        /// Asynchronously performs a delete of records by record Ids.  Please note that this operation can fail 
        /// if it has a lock conflict on the underlying shards.  
        /// </summary>
        /// <param name="recordIds">buffer containing records to operate on</param>
        /// <param name="recordCount">the number of records in each buffer, and the correlation between buffer index and context index</param>
        /// <param name="state">Caller-supplied data stored in the Task object returned from this operation.  It must be the same object as StartDeleteRecords would return when its completion callback is run.</param>
        /// <returns>Task associated with this operation.</returns>
        [SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope", Justification = "Tasks are different story")]
        public Task<IDeleteRecordsResult> StartDeleteRecords(ulong[] recordIds, uint recordCount, object state)
        {
            var recordIdBufferWrapper = new AdHocBuffer<ulong>(recordIds);
            return StartDeleteRecords(recordIdBufferWrapper, recordCount, state, true);
        }

        /// <summary>
        /// Asynchronously read unique records from the volume as compressed binary. 
        /// Reads the raw compressed data, and will be repair sensitive.  This version of the API will 
        /// not decompress data, and will not decrypt. 
        /// </summary>
        /// <param name="dataBuffer">buffer for record data</param>
        /// <param name="recordIds">buffer for record IDs</param>
        /// <param name="metadataBuffer">buffer for record metadata</param>
        /// <param name="recordSize">the total buffer size dataBuffer must be to hold one record</param>
        /// <param name="recordCount">the number of records in each buffer, and the correlation between buffer index and context index</param>
        /// <param name="state">Caller-supplied data stored in the Task object returned from this operation.  It must be the same object as StartReadRawRecords would return when its completion callback is run.</param>
        /// <returns>Task associated with this operation.</returns>
        public Task<IReadRawRecordsResult> StartReadRawRecords(IBuffer<byte> dataBuffer,
                                                               IBuffer<ulong> recordIds,
                                                               IBuffer<RecordMetadata> metadataBuffer,
                                                               uint recordSize,
                                                               uint recordCount,
                                                               object state)
        {
            return StartReadRawRecords(dataBuffer, recordIds, metadataBuffer, recordSize, recordCount, state, false);
        }

        /// <summary>
        /// Asynchronously read unique records from the volume as compressed binary. 
        /// Reads the raw compressed data, and will be repair sensitive.  This version of the API will 
        /// not decompress data, and will not decrypt. 
        /// </summary>
        /// <param name="dataBuffer">buffer for record data</param>
        /// <param name="recordIds">buffer for record IDs</param>
        /// <param name="metadataBuffer">buffer for record metadata</param>
        /// <param name="recordSize">the total buffer size dataBuffer must be to hold one record</param>
        /// <param name="recordCount">the number of records in each buffer, and the correlation between buffer index and context index</param>
        /// <param name="state">Caller-supplied data stored in the Task object returned from this operation.  It must be the same object as StartReadRawRecords would return when its completion callback is run.</param>
        /// <returns>Task associated with this operation.</returns>
        [SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope", Justification = "Tasks are different story")]
        public Task<IReadRawRecordsResult> StartReadRawRecords(byte[] dataBuffer,
                                                               ulong[] recordIds,
                                                               RecordMetadata[] metadataBuffer,
                                                               uint recordSize,
                                                               uint recordCount,
                                                               object state)
        {
            var dataBufferWrapper = new AdHocBuffer<byte>(dataBuffer);
            var recordIdBufferWrapper = new AdHocBuffer<ulong>(recordIds);
            var metadataBufferWrapper = new AdHocBuffer<RecordMetadata>(metadataBuffer);

            return StartReadRawRecords(dataBufferWrapper,
                recordIdBufferWrapper,
                metadataBufferWrapper,
                recordSize,
                recordCount,
                state,
                true);
        }

        /// <summary>
        /// Asynchronously performs a write of unique records to the volume as compressed binary, and will be repair sensitive.
        /// </summary>
        /// <param name="dataBuffer">buffer holding data to write</param>
        /// <param name="recordIds">buffer to hold output record ids</param>
        /// <param name="metadataBuffer">buffer to hold record metadata</param>
        /// <param name="recordCount">the number of records in each buffer, and the correlation between buffer index and context index</param>
        /// <param name="state">Caller-supplied data stored in the Task object returned from this operation.  It must be the same object as StartWriteRawRecords would return when its completion callback is run.</param>
        /// <returns>Task associated with this operation.</returns>
        public Task<IWriteRawRecordsResult> StartWriteRawRecords(IBuffer<byte> dataBuffer,
                                                                 IBuffer<ulong> recordIds,
                                                                 IBuffer<RecordMetadata> metadataBuffer,
                                                                 uint recordCount,
                                                                 object state)
        {
            return StartWriteRawRecords(dataBuffer, recordIds, metadataBuffer, recordCount, state, false);
        }

        /// <summary>
        /// Asynchronously performs a write of unique records to the volume as compressed binary, and will be repair sensitive.
        /// This version of the API accepts the raw compressed records, and will not compress/encrypt them prior to 
        /// </summary>
        /// <param name="dataBuffer">buffer holding data to write</param>
        /// <param name="recordIds">buffer to hold output record ids</param>
        /// <param name="metadataBuffer">buffer to hold record metadata</param>
        /// <param name="recordCount">the number of records in each buffer, and the correlation between buffer index and context index</param>
        /// <param name="state">Caller-supplied data stored in the Task object returned from this operation.  It must be the same object as StartWriteRawRecords would return when its completion callback is run.</param>
        /// <returns>Task associated with this operation.</returns>
        [SuppressMessage("Microsoft.Reliability",
            "CA2000:Dispose objects before losing scope",
            Justification = "Tasks are different story")]
        public Task<IWriteRawRecordsResult> StartWriteRawRecords(byte[] dataBuffer,
                                                                 ulong[] recordIds,
                                                                 RecordMetadata[] metadataBuffer,
                                                                 uint recordCount,
                                                                 object state)
        {
            var dataBufferWrapper = new AdHocBuffer<byte>(dataBuffer);
            var recordIdBufferWrapper = new AdHocBuffer<ulong>(recordIds);
            var metadataBufferWrapper = new AdHocBuffer<RecordMetadata>(metadataBuffer);

            return StartWriteRawRecords(dataBufferWrapper,
                recordIdBufferWrapper,
                metadataBufferWrapper,
                recordCount,
                state,
                true);
        }

        /// <summary>
        /// Asynchronously reads keys for a set of records.  This operation is repair sensitive. 
        /// </summary>
        /// <param name="recordIds">buffer holding record ids</param>
        /// <param name="keys">ouput buffer for keys</param>
        /// <param name="recordCount">the number of records in each buffer, and the correlation between buffer index and context index</param>
        /// <param name="state">Caller-supplied data stored in the Task object returned from this operation.  </param>
        /// <returns>Task associated with this operation.</returns>
        public Task<IReadKeysResult> StartReadKeys(IBuffer<ulong> recordIds,
                                                   IBuffer<byte> keys,
                                                   uint recordCount,
                                                   object state)
        {
            return StartReadKeys(recordIds, keys, recordCount, state, false);
        }

        /// <summary>
        /// Asynchronously reads keys for a set of records.  This operation is repair sensitive. 
        /// </summary>
        /// <param name="recordIds">buffer holding record ids</param>
        /// <param name="keys">ouput buffer for keys</param>
        /// <param name="recordCount">the number of records in each buffer, and the correlation between buffer index and context index</param>
        /// <param name="state">Caller-supplied data stored in the Task object returned from this operation.  </param>
        /// <returns>Task associated with this operation.</returns>
        [SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope", Justification = "Tasks are different story")]
        public Task<IReadKeysResult> StartReadKeys(ulong[] recordIds,
                                                   byte[] keys,
                                                   uint recordCount,
                                                   object state)
        {
            var recordIdsWrapper = new AdHocBuffer<ulong>(recordIds);
            var keysWrapper = new AdHocBuffer<byte>(keys);

            return StartReadKeys(recordIdsWrapper,
                keysWrapper,
                recordCount,
                state,
                true);
        }

        /// <summary>
        /// Asynchronously reads metadata for a set of records.  This operation is not repair sensitive 
        /// and will return errors for lost records.  
        /// </summary>
        /// <param name="recordIds">buffer holding record ids</param>
        /// <param name="metadata">buffer to store metadata in</param>
        /// <param name="recordCount">the number of records in each buffer, and the correlation between buffer index and context index</param>
        /// <param name="state">Caller-supplied data stored in the Task object returned from this operation.  </param>
        /// <returns>Task associated with this operation.</returns>
        public Task<IReadMetadataResult> StartReadMetadata(IBuffer<ulong> recordIds,
                                                           IBuffer<RecordRawMetadata> metadata,
                                                           uint recordCount,
                                                           object state)
        {
            return StartReadMetadata(recordIds, metadata, recordCount, state, false);
        }

        /// <summary>
        /// Asynchronously match Key with Keys for a set of records.  This operation is repair sensitive. 
        /// </summary>
        /// <param name="keys">buffer holding keys to be matched</param>
        /// <param name="recordIds">buffer to store output recordIds in</param>
        /// <param name="recordCount">the number of records in each buffer, and the correlation between buffer index and context index</param>
        /// <param name="state">Caller-supplied data stored in the Task object returned from this operation.  </param>
        /// <returns>Task associated with this operation.</returns>
        public Task<IMatchKeysResult> StartMatchKeys(IBuffer<byte> keys,
                                                     IBuffer<ulong> recordIds,
                                                     uint recordCount,
                                                     object state)
        {
            return StartMatchKeys(keys, recordIds, recordCount, state, false);
        }

        /// <summary>
        /// Asynchronously match Key with Keys for a set of records.  This operation is repair sensitive. 
        /// </summary>
        /// <param name="keys">buffer holding keys to be matched</param>
        /// <param name="recordIds">buffer to store output recordIds in</param>
        /// <param name="recordCount">the number of records in each buffer, and the correlation between buffer index and context index</param>
        /// <param name="state">Caller-supplied data stored in the Task object returned from this operation.  </param>
        /// <returns>Task associated with this operation.</returns>
        [SuppressMessage("Microsoft.Reliability",
            "CA2000:Dispose objects before losing scope",
            Justification = "Tasks are different story")]
        public Task<IMatchKeysResult> StartMatchKeys(byte[] keys,
                                                     ulong[] recordIds,
                                                     uint recordCount,
                                                     object state)
        {
            var keysWrapper = new AdHocBuffer<byte>(keys);
            var recordIdsWrapper = new AdHocBuffer<ulong>(recordIds);

            return StartMatchKeys(keysWrapper,
                recordIdsWrapper,
                recordCount,
                state,
                true);
        }

        /// <summary>
        /// Asynchronously updates reference counts for records on the volume.  If a key is 
        /// provided for an increment, it must match the key that was used to write the record
        /// originally. This operation is repair sensitive. 
        /// </summary>
        /// <param name="recordIds">buffer of record identifiers on which to operate</param>
        /// <param name="keys">buffer of keys to match if incrementing</param>
        /// <param name="recordCount">the number of records in each buffer, and the correlation between buffer index and context index</param>
        /// <param name="state">Caller-supplied data stored in the Task object returned from this operation.  </param>
        /// <param name="silent">if this request leads to an on-disk change</param>
        /// <returns>Task associated with this operation.</returns>
        public Task<IIncrementRefsResult> StartIncrementRefs(IBuffer<ulong> recordIds,
                                                             IBuffer<byte> keys,
                                                             uint recordCount,
                                                             object state,
                                                             bool silent)
        {
            return StartIncrementRefs(recordIds, keys, recordCount, state, false, silent);
        }

        /// <summary>
        /// Asynchronously updates reference counts for records on the volume.  If a key is 
        /// provided for an increment, it must match the key that was used to write the record
        /// originally. This operation is repair sensitive. 
        /// </summary>
        /// <param name="recordIds">buffer of record identifiers on which to operate</param>
        /// <param name="keys">buffer of keys to match if incrementing</param>
        /// <param name="recordCount">the number of records in each buffer, and the correlation between buffer index and context index</param>
        /// <param name="state">Caller-supplied data stored in the Task object returned from this operation.  </param>
        /// <param name="silent">if this request leads to an on-disk change</param>
        /// <returns>Task associated with this operation.</returns>
        [SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope", Justification = "Tasks are different story")]
        public Task<IIncrementRefsResult> StartIncrementRefs(ulong[] recordIds,
                                                             byte[] keys,
                                                             uint recordCount,
                                                             object state,
                                                             bool silent)
        {
            var recordIdsWrapper = new AdHocBuffer<ulong>(recordIds);
            var keysWrapper = new AdHocBuffer<byte>(keys);

            return StartIncrementRefs(recordIdsWrapper,
                keysWrapper,
                recordCount,
                state,
                true,
                silent);
        }

        /// <summary>
        /// Asynchronously updates reference counts for records on the volume.  If a key is 
        /// provided for an increment, it must match the key that was used to write the record
        /// originally. This operation is repair sensitive. 
        /// </summary>
        /// <param name="recordIds">buffer of record identifiers on which to operate</param>
        /// <param name="recordCount">the number of records in each buffer, and the correlation between buffer index and context index</param>
        /// <param name="state">Caller-supplied data stored in the Task object returned from this operation.  </param>
        /// <param name="silent">if this request leads to an on-disk change</param>
        /// <returns>Task associated with this operation.</returns>
        public Task<IIncrementRefsResult> StartIncrementRefs(IBuffer<ulong> recordIds,
                                                             uint recordCount,
                                                             object state,
                                                             bool silent)
        {
            // Passing null keys means the native call receives a null keys pointer.
            return StartIncrementRefs(recordIds, null, recordCount, state, false, silent);
        }

        /// <summary>
        /// Asynchronously updates reference counts for records on the volume.  The System will lose the record's key 
        /// unless it is externally saved.  This operation is repair sensitive. 
        /// </summary>
        /// <param name="recordIds">buffer of record identifiers on which to operate</param>
        /// <param name="recordCount">the number of records in each buffer, and the correlation between buffer index and context index</param>
        /// <param name="state">Caller-supplied data stored in the Task object returned from this operation.  </param>
        /// <param name="silent">if this request leads to an on-disk change</param>
        /// <returns>Task associated with this operation.</returns>
        [SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope", Justification = "Tasks are different story")]
        public Task<IIncrementRefsResult> StartIncrementRefs(ulong[] recordIds,
                                                             uint recordCount,
                                                             object state,
                                                             bool silent)
        {
            var recordIdsWrapper = new AdHocBuffer<ulong>(recordIds);

            return StartIncrementRefs(recordIdsWrapper,
                null,
                recordCount,
                state,
                true,
                silent);
        }

        /// <summary>
        /// Compute record names for data, safely.  Allows applications to forward-compute record metadata without 
        /// storing the data.  The resulting metadata can be used for space analysis without consuming much memory.
        /// </summary>
        /// <param name="dataBuffer">Buffer of data from which to calculate record comps</param>
        /// <param name="metadataBuffer">Buffer in which to store record metadata</param>
        /// <param name="recordCount">Number of records in the input and output buffers</param>
        public static void ComputeRecordMetadata(IBuffer<byte> dataBuffer,
                                                 IBuffer<RecordMetadata> metadataBuffer,
                                                 uint recordCount)
        {
            ComputeRecordMetadataInternal(dataBuffer, metadataBuffer, recordCount);
        }

        /// <summary>
        /// Calculate the record id and related fields given the matching key
        /// </summary>
        /// <param name="inputBuffer">Compressed and Enctyped</param>
        /// <param name="outBuffer">Uncompressed and Unencrypted</param>
        /// <param name="inputMetadataBuffer">Buffer of data to calculate fields from</param>
        /// <param name="outMetadataBuffer">Buffer of data to calculate fields into</param>
        /// <param name="cryptoKey">Key to match data against</param>
        /// <param name="recordCount">Number of records in the input and output buffers</param>
        public static void ReadRecordData(IBuffer<byte> inputBuffer,
                                          IBuffer<byte> outBuffer,
                                          IBuffer<RecordMetadata> inputMetadataBuffer,
                                          IBuffer<RecordMetadata> outMetadataBuffer,
                                          ICryptographicKey cryptoKey,
                                          uint recordCount)
        {
            ReadRecordDataInternal(inputBuffer, outBuffer, inputMetadataBuffer, outMetadataBuffer, cryptoKey, recordCount);
        }

        /// <summary>
        /// Disposes the <see cref="DedupeVolume"/> class, unmounting if not currently unmounted.  Safe to 
        /// call multiple times.
        /// </summary>
        [SuppressMessage("Microsoft.Design",
            "CA1031:DoNotCatchGeneralExceptionTypes",
            Justification =
                "It's bad form for Dispose() to throw, so I have to eat all exceptions I catch on unmount")]
        public void Dispose()
        {
            try
            {
                // Unmount runs first because it needs _volume and _operationLock, which are
                // disposed below.
                Unmount();
            }
            catch (Exception ex)
            {
                // Unmount errors are logged and dropped so Dispose never throws them and the
                // remaining cleanup still runs.
                _logger.ErrorException(ex, "Caught exception dismounting volume in Dispose()");
            }

            if (_recoveryPointFileSystem != null)
            {
                _recoveryPointFileSystem.Dispose();
                // Fields are nulled after disposal so a second Dispose skips them.
                _recoveryPointFileSystem = null;
            }

            if (_volume != null)
            {
                // Read before disposing the native volume, because the count is unavailable
                // afterwards.
                var outstandingOpsCount = _volume.OutstandingOpsCount;

                if (outstandingOpsCount > 0)
                {
                    _logger.Warn("There are {0} operations outstanding on the volume at the time it is disposed; this is probably a bug", outstandingOpsCount);
                }

                _volume.Dispose();
                _volume = null;
            }

            if (_operationLock != null)
            {
                _operationLock.Dispose();
                _operationLock = null;
            }
        }

        /// <summary>
        /// Acquires an slot in the operation lock.  This function will block until it is able to acquire the slot.  
        /// </summary>
        public void AcquireOperationLock()
        {
            try
            {
                // Blocks until a slot is free. The token is cancelled only by Unmount, so once the
                // volume is being unmounted, waiting callers are released with an error instead of
                // a slot.
                _operationLock.Wait(_cancellationTokenSourceForLock.Token);
            }
            catch (OperationCanceledException)
            {
                // The cancellation is rethrown with the localized "unmounted" message, so callers
                // see why they were refused. The original token is not carried on the new
                // exception.
                throw new OperationCanceledException(SafeFormatter.Format(DedupeVolumeManagerLocalization.Culture, DedupeVolumeManagerLocalization.ErrorDvmIsUnmounted));
            }
        }

        /// <summary>
        /// Releases a slot in the operation lock.  This function is used to relieve pressure in high load scanerios.  
        /// </summary>
        public void ReleaseOperationLock()
        {
            // Every call must pair with exactly one successful AcquireOperationLock. An extra
            // release would exceed the configured maximum and make SemaphoreSlim throw
            // SemaphoreFullException.
            _operationLock.Release();
        }

        /// <summary>
        /// Performs an asynchronous operation to retrieve record metadata from a set of records, optionally freeing the buffers on dispose
        /// </summary>
        /// <param name="recordIds">the record IDs to query</param>
        /// <param name="metadata">the buffer to hold metadata for the given set of records</param>
        /// <param name="recordCount">the number of records in each buffer, and the correlation between buffer index and context index</param>
        /// <param name="state">Caller-supplied data stored in the Task object returned from this operation.  </param>
        /// <param name="freeBuffersOnDispose">free provided buffers on dispose</param>
        /// <returns>Task associated with this operation.</returns>
        [SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope", Justification = "In this case, calling Dispose on the task object would be stupendously wrong")]
        private unsafe Task<IReadMetadataResult> StartReadMetadata(IBuffer<ulong> recordIds, IBuffer<RecordRawMetadata> metadata, uint recordCount, object state, bool freeBuffersOnDispose)
        {
            if (recordIds == null)
            {
                throw new ArgumentNullException("recordIds");
            }

            if (recordCount > recordIds.Length)
            {
                throw new ArgumentOutOfRangeException(
                    "recordIds",
                    recordIds.Length,
                    DedupeVolumeManagerLocalization.TheSpecifiedRecordIdBuffer);
            }

            if (metadata == null)
            {
                throw new ArgumentNullException("metadata");
            }

            if (metadata.Length < recordCount)
            {
                throw new ArgumentOutOfRangeException(
                    "metadata",
                    metadata.Length,
                    DedupeVolumeManagerLocalization.SpecifiedMetadataBufferIsTooSmallToContainSpecifiedNumberOfRecords);
            }

            if (recordCount > 1024)
            {
                throw new ArgumentOutOfRangeException(
                    "recordCount",
                    recordCount,
                    DedupeVolumeManagerLocalization.TheSpecifiedRecordCountIs);
            }

            // Passing state makes it the returned Task's AsyncState.
            var taskSource = new TaskCompletionSource<IReadMetadataResult>(state);

            // The slot is taken only after every argument check has passed, so an invalid call
            // never holds a slot. This call blocks while MaxConcurrentOperations operations are in
            // flight.
            AcquireOperationLock();

            ReadMetadataResult result = null;
            IBuffer records = null, metadataBuffer = null, resultCodes = null;

            try
            {
                // Checked after the slot is taken. Unmount needs every slot, so while this
                // operation holds one, Unmount cannot get past GetExclusiveLock and unmount the
                // volume.
                if (!_volume.Mounted)
                {
                    throw new DedupeVolumeOfflineException(_volume.Descriptor.VolumeId);
                }

                // The result object is built before pinning because its ResultCodes buffer is one
                // of the buffers handed to native code.
                result = new ReadMetadataResult(
                    recordIds,
                    metadata,
                    recordCount,
                    state,
                    freeBuffersOnDispose);

                // Each Pin here is matched by a Dispose in the completion callback, or in a catch
                // below when the call fails.
                records = recordIds.Pin();
                metadataBuffer = metadata.Pin();
                resultCodes = result.ResultCodes.Pin();

                // The native call returns before the work finishes and writes through these
                // pointers later. That is why the pins are released only in the completion
                // callback, or in a catch below when the call fails. The last argument points
                // sizeof(ulong) bytes past the first; for example, if the result codes start at
                // address A, it points to A + 8, the second ulong slot.
                _volume.ReadRecordMetadata(
                    (ulong*)records.Ptr,
                    (byte*)metadataBuffer.Ptr,
                    recordCount,
                    (volume, callbackOp) =>
                    {
                        // Pins are released first, and the task is completed in the finally. The
                        // task therefore completes even if releasing a pin throws, and
                        // continuations never run while the buffers are still pinned.
                        try
                        {
                            records.Dispose();
                            metadataBuffer.Dispose();
                            resultCodes.Dispose();
                        }
                        finally
                        {
                            OperationCompletionCallback<IReadMetadataResult, ReadMetadataResult>(taskSource, result, false);
                        }
                    },
                    null, // Native operation data
                    (ulong*)resultCodes.Ptr.ToPointer(),
                    (ulong*)((byte*)resultCodes.Ptr.ToPointer() + sizeof(ulong)));

                return taskSource.Task;
            }
            catch (NativeDedupeVolumeManagerException ex)
            {
                // The native call failed, so its completion callback never runs to release these.
                ReleaseFailedOperation(result, records, metadataBuffer, resultCodes);

                throw new DedupeVolumeManagerException(
                    ex.Result,
                    DedupeVolumeManagerLocalization.ErrorReadingMetadataFromVolume,
                    Descriptor.VolumeId);
            }
            catch
            {
                // Before the exception propagates, the pins are released, the slot is returned and
                // the result disposed, which releases any buffers it owns.
                ReleaseFailedOperation(result, records, metadataBuffer, resultCodes);
                throw;
            }
        }

        /// <summary>
        /// Performs an asynchronous operation to read records from the specified volume, optionally freeing the buffers on dispose
        /// </summary>
        /// <param name="dataBuffer">the buffer to read data into</param>
        /// <param name="recordIds">the buffer containing the record IDs for the records to read</param>
        /// <param name="recordSize">the size of each record in the set</param>
        /// <param name="recordCount">the number of records to read</param>
        /// <param name="key">the key to use when the records were encrypted</param>
        /// <param name="state">Caller-supplied data stored in the Task object returned from this operation.  </param>
        /// <param name="freeBuffersOnDispose">free provided buffers on dispose</param>
        /// <returns>Task associated with this operation.</returns>
        [SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope", Justification = "Tasks are different story")]
        private unsafe Task<IReadRecordsResult> StartReadRecords(
            IBuffer<byte> dataBuffer,
            IBuffer<ulong> recordIds,
            uint recordSize,
            uint recordCount,
            ICryptographicKey key,
            object state,
            bool freeBuffersOnDispose)
        {
            if (dataBuffer == null)
            {
                throw new ArgumentNullException("dataBuffer");
            }

            if (recordIds == null)
            {
                throw new ArgumentNullException("recordIds");
            }

            // The data buffer must hold recordCount records of recordSize bytes each. For example,
            // 16 records of 65536 bytes need 1,048,576 bytes.
            if (recordSize * recordCount > dataBuffer.Length)
            {
                throw new ArgumentOutOfRangeException(
                    "dataBuffer",
                    dataBuffer.Length,
                    DedupeVolumeManagerLocalization.TheSpecifiedDataBufferIsSmallToContainSpecifiedNumberOfRecords);
            }

            if (recordCount > recordIds.Length)
            {
                throw new ArgumentOutOfRangeException(
                    "recordIds",
                    recordIds.Length,
                    DedupeVolumeManagerLocalization.SpecifiedRecordIDsBufferIsSmallToContainTheSpecifiedNumberOfRecords);
            }

            // No single operation may carry more than 1024 records.
            if (recordCount > 1024)
            {
                throw new ArgumentOutOfRangeException(
                    "recordCount",
                    recordCount,
                    DedupeVolumeManagerLocalization.SpecifiedRecordCountIsLargerThanMaximumAllowedNumberOfRecordsPerOperation);
            }

            var taskSource = new TaskCompletionSource<IReadRecordsResult>(state);

            AcquireOperationLock();

            ReadRecordsResult result = null;
            IBuffer data = null, records = null, resultCodes = null;

            try
            {
                result = new ReadRecordsResult(dataBuffer, recordIds, recordSize, recordCount, state, freeBuffersOnDispose);

                // The pins stay in place until the completion callback, because native code keeps
                // using these addresses after ReadRecords returns.
                data = dataBuffer.Pin();
                records = recordIds.Pin();
                resultCodes = result.ResultCodes.Pin();

                _volume.ReadRecords(
                    (byte*)data.Ptr.ToPointer(),
                    (ulong*)records.Ptr.ToPointer(),
                    recordSize,
                    recordCount,
                    (key != null) ? ((CryptographicKey)key).NativeKey : null,
                    (volume, callbackOp) =>
                    {
                        try
                        {
                            data.Dispose();
                            records.Dispose();
                            resultCodes.Dispose();
                        }
                        finally
                        {
                            // Runs in the finally so the task completes even if releasing a pin
                            // throws.
                            OperationCompletionCallback<IReadRecordsResult, ReadRecordsResult>(taskSource, result, false);
                        }
                    },
                    null, // Native operation data
                    (ulong*)resultCodes.Ptr.ToPointer(),
                    (ulong*)((byte*)resultCodes.Ptr.ToPointer() + sizeof(ulong)));

                return taskSource.Task;
            }
            catch (NativeDedupeVolumeManagerException ex)
            {
                // The native call failed, so its completion callback never runs to release these.
                ReleaseFailedOperation(result, data, records, resultCodes);

                throw new DedupeVolumeManagerException(
                    ex.Result,
                    DedupeVolumeManagerLocalization.ErrorReadingRecordsFromVolume,
                    Descriptor.VolumeId);
            }
            catch
            {
                // Before the exception propagates, the pins are released, the slot is returned and
                // the result disposed.
                ReleaseFailedOperation(result, data, records, resultCodes);
                throw;
            }
        }

        /// <summary>
        /// Validate each record ID in a buffer to ensure that it's properly formatted
        /// </summary>
        /// <param name="recordIds">The buffer of record IDs to validate</param>
        /// <param name="recordCount">The number of record IDs to validate</param>
        private static void ValidateRecordIds(IBuffer<ulong> recordIds, uint recordCount)
        {
            // All bad IDs are collected before throwing, so one exception lists every offending
            // index and value.
            var invalidRecords = new List<Tuple<int, ulong>>();

            for (var recIdx = 0u; recIdx < recordCount; ++recIdx)
            {
                // The buffer may be a window into a larger block. For example, with StartingOffset
                // 16, record index 2 reads Block[18]. The index reported in the message is
                // relative to the window.
                var recId = recordIds.Block[(int)(recordIds.StartingOffset + recIdx)];

                if (!IsRecordIdValid(recId))
                {
                    invalidRecords.Add(new Tuple<int, ulong>((int)recIdx, recId));
                }
            }

            if (invalidRecords.Any())
            {
                var errorMessage = new StringBuilder();

                errorMessage.AppendFormat(
                    CultureInfo.InvariantCulture,
                    "Write operation succeeded but produced some invalid records: ");

                foreach (var invalidRec in invalidRecords)
                {
                    errorMessage.AppendFormat(
                        CultureInfo.InvariantCulture,
                        "(Index {0}, ID 0x{1:x}) ",
                        invalidRec.Item1,
                        invalidRec.Item2);
                }

                // Raised after the write has already reached the volume, as the message says. The
                // result code marks the returned IDs as bad input for later operations.
                throw new DedupeVolumeManagerException(
                    ResultCodes.BadInputParameters,
                    errorMessage.ToString());
            }
        }

        /// <summary>
        /// Verifies that a record ID is correctly formatted. A properly formatted record ID is defined as:
        /// 1) reg_id (the upper 12 bits) is not zero
        /// 2) hash_id (the lower 52 bits) is not zero
        /// </summary>
        /// <param name="recordId">The record ID in question</param>
        /// <returns>True if the record ID is properly formatted, false otherwise</returns>
        private static bool IsRecordIdValid(ulong recordId)
        {
            // The upper 12 bits form the region id and the lower 52 bits the hash id. For example,
            // 0x0010000000000001 gives region 1 and hash 1, so it is valid. 0x0010000000000000
            // gives hash 0, so it is rejected.
            var regionId = recordId >> 52;
            // (1UL << 52) - 1 is 0x000FFFFFFFFFFFFF, a mask of the low 52 bits.
            var hashId = recordId & ((1UL << 52) - 1UL);

            return regionId != 0 && hashId != 0;
        }

        /// <summary>
        /// Performs an asynchronous operation to delete records from the specified volume
        /// </summary>
        /// <param name="recordIds">the buffer containing the record IDs for the records to delete</param>
        /// <param name="recordCount">the number of records to delete</param>
        /// <param name="state">Caller-supplied data stored in the Task object returned from this operation.  </param>
        /// <param name="freeBuffersOnDispose">free provided buffers on dispose</param>
        /// <returns>Task associated with this operation.</returns>
        private unsafe Task<IDeleteRecordsResult> StartDeleteRecords(
            IBuffer<ulong> recordIds,
            uint recordCount,
            object state,
            bool freeBuffersOnDispose)
        {
            if (recordIds == null)
            {
                throw new ArgumentNullException("recordIds");
            }

            if (recordCount > recordIds.Length)
            {
                throw new ArgumentOutOfRangeException(
                    "recordIds",
                    recordIds.Length,
                    DedupeVolumeManagerLocalization.TheSpecifiedRecordIdBuffer);
            }

            if (recordCount > 1024)
            {
                throw new ArgumentOutOfRangeException(
                    "recordCount",
                    recordCount,
                    DedupeVolumeManagerLocalization.TheSpecifiedRecordCountIs);
            }

            var taskSource = new TaskCompletionSource<IDeleteRecordsResult>(state);

            // The slot is taken only after the argument checks pass, so an invalid call never
            // holds a slot.
            AcquireOperationLock();

            DeleteRecordsResult result = null;
            IBuffer records = null, resultCodes = null;

            try
            {
                // Checked after the slot is taken, so an Unmount cannot complete while this
                // operation holds it.
                if (!_volume.Mounted)
                {
                    throw new DedupeVolumeOfflineException(_volume.Descriptor.VolumeId);
                }

                result = new DeleteRecordsResult(
                    recordIds,
                    recordCount,
                    state,
                    freeBuffersOnDispose);

                // The pins are released in the completion callback, not when this method returns,
                // unless the call fails.
                records = recordIds.Pin();
                resultCodes = result.ResultCodes.Pin();

                _volume.DeleteRecords(
                    (ulong*)records.Ptr.ToPointer(),
                    recordCount,
                    (volume, callbackOp) =>
                    {
                        try
                        {
                            records.Dispose();
                            resultCodes.Dispose();
                        }
                        finally
                        {
                            // Runs in the finally so the task completes even if releasing a pin
                            // throws.
                            OperationCompletionCallback<IDeleteRecordsResult, DeleteRecordsResult>(taskSource, result, false);
                        }
                    },
                    null, // Native operation data
                    (ulong*)resultCodes.Ptr.ToPointer(),
                    (ulong*)((byte*)resultCodes.Ptr.ToPointer() + sizeof(ulong)));

                return taskSource.Task;
            }
            catch (NativeDedupeVolumeManagerException ex)
            {
                // The native call failed, so its completion callback never runs to release these.
                ReleaseFailedOperation(result, records, resultCodes);

                throw new DedupeVolumeManagerException(
                    ex.Result,
                    DedupeVolumeManagerLocalization.ErrorDeletingRecordsFromVolume,
                    Descriptor.VolumeId);
            }
            catch
            {
                // Before the exception propagates, the pins are released, the slot is returned and
                // the result disposed.
                ReleaseFailedOperation(result, records, resultCodes);
                throw;
            }
        }

        /// <summary>
        /// Performs an asynchronous operation to read raw records (compressed and encrypted) from the specified volume, 
        /// optionally freeing the buffers on dispose
        /// </summary>
        /// <param name="dataBuffer">the buffer to read data into</param>
        /// <param name="recordIds">the buffer containing the record IDs for the records to read</param>
        /// <param name="metadataBuffer">the buffer to hold metadata about the read records</param>
        /// <param name="recordSize">the maximum size of each record in the set</param>
        /// <param name="recordCount">the number of records to read</param>
        /// <param name="state">Caller-supplied data stored in the Task object returned from this operation.  </param>
        /// <param name="freeBuffersOnDispose">free provided buffers on dispose</param>
        /// <returns>Task associated with this operation.</returns>
        [SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope", Justification = "Tasks are different story")]
        private unsafe Task<IReadRawRecordsResult> StartReadRawRecords(
            IBuffer<byte> dataBuffer,
            IBuffer<ulong> recordIds,
            IBuffer<RecordMetadata> metadataBuffer,
            uint recordSize,
            uint recordCount,
            object state,
            bool freeBuffersOnDispose)
        {
            if (dataBuffer == null)
            {
                throw new ArgumentNullException("dataBuffer");
            }

            if (recordIds == null)
            {
                throw new ArgumentNullException("recordIds");
            }

            if (metadataBuffer == null)
            {
                throw new ArgumentNullException("metadataBuffer");
            }

            // Same sizing rule as StartReadRecords. For example, 4 records of 4096 bytes need
            // 16,384 bytes.
            if (recordSize * recordCount > dataBuffer.Length)
            {
                throw new ArgumentOutOfRangeException(
                    "dataBuffer",
                    dataBuffer.Length,
                    DedupeVolumeManagerLocalization.TheSpecifiedDataBufferIsToo);
            }

            if (recordCount > recordIds.Length)
            {
                throw new ArgumentOutOfRangeException(
                    "recordIds",
                    recordIds.Length,
                    DedupeVolumeManagerLocalization.TheSpecifiedRecordIdBuffer);
            }

            if (recordCount > metadataBuffer.Length)
            {
                throw new ArgumentOutOfRangeException(
                    "metadataBuffer",
                    recordIds.Length,
                    DedupeVolumeManagerLocalization.SpecifiedMetadataBufferIsTooSmallToContainTheSpecifiedNumberOfRecords);
            }

            if (recordCount > 1024)
            {
                throw new ArgumentOutOfRangeException(
                    "recordCount",
                    recordCount,
                    DedupeVolumeManagerLocalization.TheSpecifiedRecordCountIs);
            }

            var taskSource = new TaskCompletionSource<IReadRawRecordsResult>(state);

            AcquireOperationLock();

            ReadRawRecordsResult result = null;
            IBuffer data = null, records = null, metadata = null, resultCodes = null, rawDataSize = null;

            try
            {
                // Checked after the slot is taken, so an Unmount cannot complete while this
                // operation holds it.
                if (!_volume.Mounted)
                {
                    throw new DedupeVolumeOfflineException(_volume.Descriptor.VolumeId);
                }

                result = new ReadRawRecordsResult(
                    dataBuffer,
                    recordIds,
                    metadataBuffer,
                    recordSize,
                    recordCount,
                    state,
                    freeBuffersOnDispose);

                // Four buffers plus the size cell stay pinned until the native completion
                // callback.
                data = dataBuffer.Pin();
                records = recordIds.Pin();
                metadata = metadataBuffer.Pin();
                resultCodes = result.ResultCodes.Pin();
                // This one-element array is pinned so the native call has a fixed address to write
                // the total raw size into. It stays pinned until the completion callback.
                rawDataSize = new uint[1].Pin();

                _volume.ReadRawRecords(
                    (byte*)data.Ptr.ToPointer(),
                    (ulong*)records.Ptr.ToPointer(),
                    (DvmMetadataRecord*)metadata.Ptr.ToPointer(),
                    (uint*)rawDataSize.Ptr.ToPointer(),
                    recordSize,
                    recordCount,
                    (volume, callbackOp) =>
                    {
                        try
                        {
                            // The size must be read before rawDataSize is unpinned below, because
                            // the pointer is valid only while the pin is held. Moving this line
                            // after the Dispose calls would read through a released pin.
                            result.RawDataSize = *(uint*)rawDataSize.Ptr;
                            data.Dispose();
                            records.Dispose();
                            metadata.Dispose();
                            resultCodes.Dispose();
                            rawDataSize.Dispose();
                        }
                        finally
                        {
                            // Runs in the finally so the task completes even if releasing a pin
                            // throws.
                            OperationCompletionCallback<IReadRawRecordsResult, ReadRawRecordsResult>(taskSource, result, false);
                        }
                    },
                    null, // Native operation data
                    (ulong*)resultCodes.Ptr.ToPointer(),
                    (ulong*)((byte*)resultCodes.Ptr.ToPointer() + sizeof(ulong)));

                return taskSource.Task;
            }
            catch (NativeDedupeVolumeManagerException ex)
            {
                // The native call failed, so its completion callback never runs to release these.
                ReleaseFailedOperation(result, data, records, metadata, resultCodes, rawDataSize);

                throw new DedupeVolumeManagerException(
                    ex.Result,
                    DedupeVolumeManagerLocalization.ErrorReadingRawRecordsFromVolume,
                    Descriptor.VolumeId);
            }
            catch
            {
                // Before the exception propagates, the pins are released, the slot is returned and
                // the result disposed.
                ReleaseFailedOperation(result, data, records, metadata, resultCodes, rawDataSize);
                throw;
            }
        }

        /// <summary>
        /// Performs an asynchronous operation to write raw records (compressed and encrypted) to the specified volume, 
        /// optionally freeing the buffers on dispose
        /// </summary>
        /// <param name="dataBuffer">the raw (compressed) record data to write</param>
        /// <param name="recordIds">the buffer containing the record IDs for the records to write</param>
        /// <param name="metadataBuffer">the buffer containing metadata about the records to write</param>
        /// <param name="recordCount">the number of records to write</param>
        /// <param name="state">Caller-supplied data stored in the Task object returned from this operation.  </param>
        /// <param name="freeBuffersOnDispose">free provided buffers on dispose</param>
        /// <returns>Task associated with this operation.</returns>
        [SuppressMessage("Microsoft.Reliability",
            "CA2000:Dispose objects before losing scope",
            Justification = "Tasks are different story")]
        private unsafe Task<IWriteRawRecordsResult> StartWriteRawRecords(
            IBuffer<byte> dataBuffer,
            IBuffer<ulong> recordIds,
            IBuffer<RecordMetadata> metadataBuffer,
            uint recordCount,
            object state,
            bool freeBuffersOnDispose)
        {
            if (dataBuffer == null)
            {
                throw new ArgumentNullException("dataBuffer");
            }

            if (recordIds == null)
            {
                throw new ArgumentNullException("recordIds");
            }

            if (metadataBuffer == null)
            {
                throw new ArgumentNullException("metadataBuffer");
            }

            if (recordCount > recordIds.Length)
            {
                throw new ArgumentOutOfRangeException(
                    "recordIds",
                    recordIds.Length,
                    DedupeVolumeManagerLocalization.TheSpecifiedRecordIdBuffer);
            }

            if (recordCount > metadataBuffer.Length)
            {
                throw new ArgumentOutOfRangeException(
                    "metadataBuffer",
                    recordIds.Length,
                    DedupeVolumeManagerLocalization.TheSpecifiedMetadataBufferIs);
            }

            if (recordCount > 1024)
            {
                throw new ArgumentOutOfRangeException(
                    "recordCount",
                    recordCount,
                    DedupeVolumeManagerLocalization.TheSpecifiedRecordCountIs);
            }

            var taskSource = new TaskCompletionSource<IWriteRawRecordsResult>(state);

            // The slot is taken only after the argument checks pass, so an invalid call never
            // holds a slot.
            AcquireOperationLock();

            WriteRawRecordsResult result = null;
            IBuffer data = null, records = null, metadata = null, resultCodes = null;

            try
            {
                // Checked after the slot is taken, so an Unmount cannot complete while this
                // operation holds it.
                if (!_volume.Mounted)
                {
                    throw new DedupeVolumeOfflineException(_volume.Descriptor.VolumeId);
                }

                result = new WriteRawRecordsResult(
                    dataBuffer,
                    recordIds,
                    metadataBuffer,
                    recordCount,
                    state,
                    freeBuffersOnDispose);

                // The pins stay in place until the completion callback, as in the other
                // asynchronous operations.
                data = dataBuffer.Pin();
                records = recordIds.Pin();
                metadata = metadataBuffer.Pin();
                resultCodes = result.ResultCodes.Pin();

                _volume.WriteRawRecords(
                    (byte*)data.Ptr.ToPointer(),
                    (ulong*)records.Ptr,
                    (DvmMetadataRecord*)metadata.Ptr.ToPointer(),
                    recordCount,
                    (volume, callbackOp) =>
                    {
                        try
                        {
                            data.Dispose();
                            records.Dispose();
                            metadata.Dispose();
                            resultCodes.Dispose();
                        }
                        finally
                        {
                            // Completes taskSource only. The caller's task is completed by the
                            // continuation below.
                            OperationCompletionCallback<IWriteRawRecordsResult, WriteRawRecordsResult>(taskSource, result, false);
                        }
                    },
                    null, // Native operation data
                    (ulong*)resultCodes.Ptr.ToPointer(),
                    (ulong*)((byte*)resultCodes.Ptr.ToPointer() + sizeof(ulong)));

                // The caller never sees taskSource.Task, only this second task. It completes after
                // the written record IDs have been checked, so a write that succeeds natively but
                // returns malformed IDs still reaches the caller as a fault.
                var nestedTaskSource = new TaskCompletionSource<IWriteRawRecordsResult>(state);

                // ExecuteSynchronously runs the check on the thread that completes taskSource,
                // with no extra scheduling hop. A faulted antecedent skips validation and its
                // fault passes straight through.
                taskSource.Task.ContinueWith(antecedent =>
                    {
                        if (!antecedent.IsFaulted)
                        {
                            try
                            {
                                // Runs only when the native write did not fault, because a faulted
                                // task has no Result to inspect.
                                ValidateRecordIds(antecedent.Result.RecordIds, antecedent.Result.RecordCount);
                            }
                            catch (DedupeVolumeManagerException ex)
                            {
                                // The caller only receives a faulted task, which exposes no
                                // Result, so nobody else could dispose this result. It is disposed
                                // here before the fault is set.
                                antecedent.Result.Dispose();

                                nestedTaskSource.TrySetException(ex);
                            }
                        }

                        // When validation above has already faulted nestedTaskSource, this
                        // TrySetFromTask finds the task completed and does nothing. Otherwise it
                        // copies the antecedent's outcome, whether a result, a fault or a
                        // cancellation, onto the task the caller holds.
                        nestedTaskSource.TrySetFromTask(antecedent);
                    },
                    TaskContinuationOptions.ExecuteSynchronously);

                return nestedTaskSource.Task;
            }
            catch (NativeDedupeVolumeManagerException ex)
            {
                // The native call failed, so its completion callback never runs to release these.
                ReleaseFailedOperation(result, data, records, metadata, resultCodes);

                throw new DedupeVolumeManagerException(
                    ex.Result,
                    DedupeVolumeManagerLocalization.ErrorWritingRawRecordsToVolume,
                    Descriptor.VolumeId);
            }
            catch
            {
                // Before the exception propagates, the pins are released, the slot is returned and
                // the result disposed.
                ReleaseFailedOperation(result, data, records, metadata, resultCodes);
                throw;
            }
        }

        /// <summary>
        /// Performs an asynchronous operation to read encryption keys from the specified volume, 
        /// optionally freeing the buffers on dispose
        /// </summary>
        /// <param name="recordIds">the buffer containing the record IDs for the records to read keys for</param>
        /// <param name="keys">the buffer to hold the keys</param>
        /// <param name="recordCount">the number of records to read (thus the number of keys)</param>
        /// <param name="state">Caller-supplied data stored in the Task object returned from this operation.  </param>
        /// <param name="freeBuffersOnDispose">free provided buffers on dispose</param>
        /// <returns>Task associated with this operation.</returns>
        [SuppressMessage("Microsoft.Reliability",
            "CA2000:Dispose objects before losing scope",
            Justification = "Tasks are different story")]
        private unsafe Task<IReadKeysResult> StartReadKeys(
            IBuffer<ulong> recordIds,
            IBuffer<byte> keys,
            uint recordCount,
            object state,
            bool freeBuffersOnDispose)
        {
            if (recordIds == null)
            {
                throw new ArgumentNullException("recordIds");
            }

            if (recordCount > recordIds.Length)
            {
                throw new ArgumentOutOfRangeException(
                    "recordIds",
                    recordIds.Length,
                    DedupeVolumeManagerLocalization.TheSpecifiedRecordIdBuffer);
            }

            if (keys == null)
            {
                throw new ArgumentNullException("keys");
            }

            // The check requires 48 bytes per record, using integer division. For example, a
            // 100-byte buffer holds 100 / 48 = 2 keys, so a recordCount of 3 is rejected.
            if ((keys.Length / 48) < recordCount)
            {
                throw new ArgumentOutOfRangeException(
                    "keys",
                    keys.Length,
                    DedupeVolumeManagerLocalization.SpecifiedKeysBufferIsTooSmallToContainSpecifiedNumberOfRecords);
            }

            if (recordCount > 1024)
            {
                throw new ArgumentOutOfRangeException(
                    "recordCount",
                    recordCount,
                    DedupeVolumeManagerLocalization.TheSpecifiedRecordCountIs);
            }

            var taskSource = new TaskCompletionSource<IReadKeysResult>(state);

            // The slot is taken only after the argument checks pass, so an invalid call never
            // holds a slot.
            AcquireOperationLock();

            ReadKeysResult result = null;
            IBuffer records = null, keysData = null, resultCodes = null;

            try
            {
                // Checked after the slot is taken, so an Unmount cannot complete while this
                // operation holds it.
                if (!_volume.Mounted)
                {
                    throw new DedupeVolumeOfflineException(_volume.Descriptor.VolumeId);
                }

                result = new ReadKeysResult(
                    recordIds,
                    keys,
                    recordCount,
                    state,
                    freeBuffersOnDispose);

                // The pins stay in place until the completion callback.
                records = recordIds.Pin();
                keysData = keys.Pin();
                resultCodes = result.ResultCodes.Pin();

                _volume.ReadKeys(
                    (ulong*)records.Ptr,
                    (byte*)keysData.Ptr.ToPointer(),
                    recordCount,
                    (volume, callbackOp) =>
                    {
                        try
                        {
                            records.Dispose();
                            keysData.Dispose();
                            resultCodes.Dispose();
                        }
                        finally
                        {
                            // Runs in the finally so the task completes even if releasing a pin
                            // throws.
                            OperationCompletionCallback<IReadKeysResult, ReadKeysResult>(taskSource, result, false);
                        }
                    },
                    null, // Native operation data
                    (ulong*)resultCodes.Ptr.ToPointer(),
                    (ulong*)((byte*)resultCodes.Ptr.ToPointer() + sizeof(ulong)));

                return taskSource.Task;
            }
            catch (NativeDedupeVolumeManagerException ex)
            {
                // The native call failed, so its completion callback never runs to release these.
                ReleaseFailedOperation(result, records, keysData, resultCodes);

                throw new DedupeVolumeManagerException(
                    ex.Result,
                    DedupeVolumeManagerLocalization.ErrorReadingKeysFromVolume,
                    Descriptor.VolumeId);
            }
            catch
            {
                // Before the exception propagates, the pins are released, the slot is returned and
                // the result disposed.
                ReleaseFailedOperation(result, records, keysData, resultCodes);
                throw;
            }
        }

        /// <summary>
        /// Performs an asynchronous operation to read locate records that match the given keys in the specified volume, 
        /// optionally freeing the buffers on dispose
        /// </summary>
        /// <param name="keys">the buffer containing the keys to match against; must be an exact multiple of record count</param>
        /// <param name="recordIds">the buffer containing the record IDs whose keys match</param>
        /// <param name="recordCount">the number of records to match</param>
        /// <param name="state">Caller-supplied data stored in the Task object returned from this operation.  </param>
        /// <param name="freeBuffersOnDispose">free provided buffers on dispose</param>
        /// <returns>Task associated with this operation.</returns>
        [SuppressMessage("Microsoft.Reliability",
            "CA2000:Dispose objects before losing scope",
            Justification = "Tasks are different story")]
        private unsafe Task<IMatchKeysResult> StartMatchKeys(
            IBuffer<byte> keys,
            IBuffer<ulong> recordIds,
            uint recordCount,
            object state,
            bool freeBuffersOnDispose)
        {
            if (recordIds == null)
            {
                throw new ArgumentNullException("recordIds");
            }

            // Zero records is rejected here before any buffer is checked or a slot is taken.
            if (recordCount == 0)
            {
                throw new ArgumentException(
                    DedupeVolumeManagerLocalization.NonZeroValueIsRequired,
                    "recordCount");
            }

            if (recordCount > recordIds.Length)
            {
                throw new ArgumentOutOfRangeException(
                    "recordIds",
                    recordIds.Length,
                    DedupeVolumeManagerLocalization.TheSpecifiedRecordIdBuffer);
            }

            if (keys == null)
            {
                throw new ArgumentNullException("keys");
            }

            // Same 48-bytes-per-record rule as StartReadKeys. For example, 96 bytes allow exactly
            // 2 records.
            if ((keys.Length / 48) < recordCount)
            {
                throw new ArgumentOutOfRangeException(
                    "keys",
                    keys.Length,
                    DedupeVolumeManagerLocalization.TheSpecifiedKeysBufferIsToo);
            }

            if (recordCount > 1024)
            {
                throw new ArgumentOutOfRangeException(
                    "recordCount",
                    recordCount,
                    DedupeVolumeManagerLocalization.TheSpecifiedRecordCountIs);
            }

            var taskSource = new TaskCompletionSource<IMatchKeysResult>(state);

            // The slot is taken only after the argument checks pass, so an invalid call never
            // holds a slot.
            AcquireOperationLock();

            MatchKeysResult result = null;
            IBuffer records = null, keysData = null, resultCodes = null;

            try
            {
                // Checked after the slot is taken, so an Unmount cannot complete while this
                // operation holds it.
                if (!_volume.Mounted)
                {
                    throw new DedupeVolumeOfflineException(_volume.Descriptor.VolumeId);
                }

                result = new MatchKeysResult(
                    keys,
                    recordIds,
                    recordCount,
                    state,
                    freeBuffersOnDispose);

                // The pins stay in place until the completion callback.
                records = recordIds.Pin();
                keysData = keys.Pin();
                resultCodes = result.ResultCodes.Pin();

                _volume.MatchKeys(
                    (byte*)keysData.Ptr.ToPointer(),
                    (ulong*)records.Ptr,
                    recordCount,
                    (volume, callbackOp) =>
                    {
                        try
                        {
                            records.Dispose();
                            keysData.Dispose();
                            resultCodes.Dispose();
                        }
                        finally
                        {
                            // Runs in the finally so the task completes even if releasing a pin
                            // throws.
                            OperationCompletionCallback<IMatchKeysResult, MatchKeysResult>(taskSource, result, false);
                        }
                    },
                    null, // Native operation data
                    (ulong*)resultCodes.Ptr.ToPointer(),
                    (ulong*)((byte*)resultCodes.Ptr.ToPointer() + sizeof(ulong)));

                return taskSource.Task;
            }
            catch (NativeDedupeVolumeManagerException ex)
            {
                // The native call failed, so its completion callback never runs to release these.
                ReleaseFailedOperation(result, records, keysData, resultCodes);

                throw new DedupeVolumeManagerException(
                    ex.Result,
                    DedupeVolumeManagerLocalization.ErrorMatchingKeysOnVolume,
                    Descriptor.VolumeId);
            }
            catch
            {
                // Before the exception propagates, the pins are released, the slot is returned and
                // the result disposed.
                ReleaseFailedOperation(result, records, keysData, resultCodes);
                throw;
            }
        }

        /// <summary>
        /// Performs an asynchronous operation to update reference counts on the specified volume, 
        /// optionally freeing the buffers on dispose
        /// </summary>
        /// <param name="recordIds">the buffer containing the record IDs for which to update reference counts</param>
        /// <param name="keys">the buffer containing the keys used to perform the reference count update; may be null in which case all records on the volume will have their reference counts updated</param>
        /// <param name="recordCount">the number of records to update</param>
        /// <param name="state">Caller-supplied data stored in the Task object returned from this operation.  </param>
        /// <param name="freeBuffersOnDispose">free provided buffers on dispose</param>
        /// <param name="silent">if this request will generate changes on disk</param>
        /// <returns>Task associated with this operation.</returns>
        [SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope", Justification = "Tasks are different story")]
        private unsafe Task<IIncrementRefsResult> StartIncrementRefs(
            IBuffer<ulong> recordIds,
            IBuffer<byte> keys,
            uint recordCount,
            object state,
            bool freeBuffersOnDispose,
            bool silent)
        {
            // Argument checks here are left to IncrementRefsResult and native code.
            var taskSource = new TaskCompletionSource<IIncrementRefsResult>(state);

            AcquireOperationLock();

            IncrementRefsResult result = null;
            IBuffer records = null, keysData = null, resultCodes = null;

            try
            {
                // Checked after the slot is taken, so an Unmount cannot complete while this
                // operation holds it.
                if (!_volume.Mounted)
                {
                    throw new DedupeVolumeOfflineException(_volume.Descriptor.VolumeId);
                }

                result = new IncrementRefsResult(
                    recordIds,
                    keys,
                    recordCount,
                    state,
                    freeBuffersOnDispose);

                // The pins stay in place until the completion callback.
                records = recordIds.Pin();
                // No keys means nothing to pin. keysData then stays null and is skipped when the
                // callback unpins.
                keysData = (keys == null) ? null : keys.Pin();
                resultCodes = result.ResultCodes.Pin();

                _volume.IncRefs(
                    (ulong*)records.Ptr,
                    (keys == null) ? (byte*)IntPtr.Zero.ToPointer() : (byte*)keysData.Ptr.ToPointer(),
                    recordCount,
                    (volume, callbackOp) =>
                    {
                        try
                        {
                            records.Dispose();

                            if (keysData != null)
                            {
                                keysData.Dispose();
                            }

                            resultCodes.Dispose();
                        }
                        finally
                        {
                            // Only this operation forwards the caller's silent flag to completion;
                            // every other operation passes false.
                            OperationCompletionCallback<IIncrementRefsResult, IncrementRefsResult>(taskSource, result, silent);
                        }
                    },
                    null, // Native operation data
                    (ulong*)resultCodes.Ptr.ToPointer(),
                    (ulong*)((byte*)resultCodes.Ptr.ToPointer() + sizeof(ulong)));

                return taskSource.Task;
            }
            catch (NativeDedupeVolumeManagerException ex)
            {
                // The native call failed, so its completion callback never runs to release these.
                ReleaseFailedOperation(result, records, keysData, resultCodes);

                throw new DedupeVolumeManagerException(
                    ex.Result,
                    DedupeVolumeManagerLocalization.ErrorIncrementingReferencesOnVolume,
                    Descriptor.VolumeId);
            }
            catch
            {
                // Before the exception propagates, the pins are released, the slot is returned and
                // the result disposed.
                ReleaseFailedOperation(result, records, keysData, resultCodes);
                throw;
            }
        }

        /// <summary>
        /// Compute record names for data, safely.  Allows applications to forward-compute record metadata without 
        /// storing the data.  The resulting metadata can be used for space analysis without consuming much memory.
        /// </summary>
        /// <param name="dataBuffer">Buffer of data from which to calculate record comps</param>
        /// <param name="metadataBuffer">Buffer in which to store record metadata</param>
        /// <param name="recordCount">Number of records in the input and output buffers</param>
        public static unsafe void ComputeRecordMetadataInternal(IBuffer<byte> dataBuffer,
                                                                IBuffer<RecordMetadata> metadataBuffer,
                                                                uint recordCount)
        {
            // Zero records is rejected before anything else is checked.
            if (recordCount == 0)
            {
                throw new ArgumentException(DedupeVolumeManagerLocalization.NonZeroValueIsRequired, "recordCount");
            }
            
            if (metadataBuffer == null)
            {
                throw new ArgumentNullException("metadataBuffer");
            }

            if (recordCount > metadataBuffer.Length)
            {
                throw new ArgumentOutOfRangeException(
                    "metadataBuffer",
                    metadataBuffer.Length,
                    DedupeVolumeManagerLocalization.TheSpecifiedMetadataBufferIs);
            }

            if (recordCount > 1024)
            {
                throw new ArgumentOutOfRangeException(
                    "recordCount",
                    recordCount,
                    DedupeVolumeManagerLocalization.TheSpecifiedRecordCountIs);
            }

            if (dataBuffer == null)
            {
                throw new ArgumentNullException("dataBuffer");
            }

            try
            {
                // Buffers start as null so the finally releases only what was actually pinned. If
                // the second Pin throws, the first is still released.
                IBuffer inPinned = null;
                IBuffer outPinned = null;
                try
                {
                    inPinned = dataBuffer.Pin();
                    outPinned = metadataBuffer.Pin();

                    // The call is synchronous, so the pins can be released as soon as it returns.
                    // This static path uses no volume, no slot and no mount check.
                    NativeDedupeVolume.ComputeRecordMetadata(
                        (byte*)inPinned.Ptr.ToPointer(),
                        (DvmMetadataRecord*)outPinned.Ptr.ToPointer(),
                        recordCount);
                }
                finally
                {
                    if (inPinned != null)
                    {
                        inPinned.Dispose();
                    }

                    if (outPinned != null)
                    {
                        outPinned.Dispose();
                    }
                }
            }
            catch (NativeDedupeVolumeManagerException ex)
            {
                throw new DedupeVolumeManagerException(
                    ex.Result,
                    DedupeVolumeManagerLocalization.ErrorCalculationRecordMetadata);
            }
        }

        /// <summary>
        /// Calculate the record id and related fields given the matching key
        /// </summary>
        /// <param name="inputBuffer">Compressed and Enctyped</param>
        /// <param name="outBuffer">Uncompressed and Unencrypted</param>
        /// <param name="inputMetadataBuffer">Buffer of data to calculate fields from</param>
        /// <param name="outMetadataBuffer">Buffer of data to calculate fields into</param>
        /// <param name="cryptoKey">Key to match data against</param>
        /// <param name="recordCount">Number of records in the input and output buffers</param>
        public static unsafe void ReadRecordDataInternal(IBuffer<byte> inputBuffer,
                                                         IBuffer<byte> outBuffer,
                                                         IBuffer<RecordMetadata> inputMetadataBuffer,
                                                         IBuffer<RecordMetadata> outMetadataBuffer,
                                                         ICryptographicKey cryptoKey,
                                                         uint recordCount)
        {
            if (recordCount == 0)
            {
                throw new ArgumentException(DedupeVolumeManagerLocalization.NonZeroValueIsRequired, "recordCount");
            }
            if (inputBuffer == null)
            {
                throw new ArgumentNullException("inputBuffer");
            }

            if (outBuffer == null)
            {
                throw new ArgumentNullException("outBuffer");
            }

            if (recordCount > inputMetadataBuffer.Length)
            {
                throw new ArgumentOutOfRangeException(
                    "inputMetadataBuffer",
                    inputMetadataBuffer.Length,
                    DedupeVolumeManagerLocalization.TheSpecifiedMetadataBufferIs);
            }

            if (recordCount > outMetadataBuffer.Length)
            {
                throw new ArgumentOutOfRangeException(
                    "outMetadataBuffer",
                    outMetadataBuffer.Length,
                    DedupeVolumeManagerLocalization.TheSpecifiedMetadataBufferIs);
            }

            if (recordCount > 1024)
            {
                throw new ArgumentOutOfRangeException(
                    "recordCount",
                    recordCount,
                    DedupeVolumeManagerLocalization.TheSpecifiedRecordCountIs);
            }

            try
            {
                // Buffers start as null so the finally disposes only the buffers that were pinned
                // before any failure.
                IBuffer inPinned = null;
                IBuffer outPinned = null;
                IBuffer metaInPinned = null;
                IBuffer metaOutPinned = null;
                try
                {
                    inPinned = inputBuffer.Pin();
                    outPinned = outBuffer.Pin();
                    metaInPinned = inputMetadataBuffer.Pin();
                    metaOutPinned = outMetadataBuffer.Pin();

                    // Synchronous like ComputeRecordMetadataInternal, so all four pins are
                    // released in the finally right after the call. A non-null key must be a
                    // CryptographicKey.
                    NativeDedupeVolume.ReadRecordData(
                        (byte*)inPinned.Ptr.ToPointer(),
                        (byte*)outPinned.Ptr.ToPointer(),
                        (DvmMetadataRecord*)metaInPinned.Ptr.ToPointer(),
                        (DvmMetadataRecord*)metaOutPinned.Ptr.ToPointer(),
                        (cryptoKey != null) ? ((CryptographicKey)cryptoKey).NativeKey : null,
                        recordCount);
                }
                finally
                {
                    if (inPinned != null)
                    {
                        inPinned.Dispose();
                    }

                    if (outPinned != null)
                    {
                        outPinned.Dispose();
                    }

                    if (metaInPinned != null)
                    {
                        metaInPinned.Dispose();
                    }

                    if (metaOutPinned != null)
                    {
                        metaOutPinned.Dispose();
                    }
                }
            }
            catch (NativeDedupeVolumeManagerException ex)
            {
                throw new DedupeVolumeManagerException(
                    ex.Result,
                    DedupeVolumeManagerLocalization.ErrorCalculationRecordMetadata);
            }
        }

        /// <summary>
        /// Acquires exclusive access on the locking semaphore.  Used to block further access and wait for all operations 
        /// to finish.
        /// </summary>
        private void GetExclusiveLock()
        {
            // Takes every slot one at a time. For example, with MaxConcurrentOperations of 4 this
            // makes four Wait calls and returns only when all four are held. Plain Wait is used so
            // the unmount token, which Unmount cancels next, cannot abort this loop.
            for (uint i = 0; i < _descriptor.MaxConcurrentOperations; ++i)
            {
                _operationLock.Wait();
            }
        }

        /// <summary>
        /// Releases exclusive access on the locking semaphore.  Used to re-admit operations blocked by GetExlusiveLock, and 
        /// resets the semaphore to the exect number of open slots for operations to compete over.
        /// </summary>
        private void ReleaseExclusiveLock()
        {
            // Returns all slots in one call. This is correct only when the caller holds every slot
            // from GetExclusiveLock. SemaphoreSlim throws SemaphoreFullException if a release
            // would exceed its maximum.
            _operationLock.Release((int)_descriptor.MaxConcurrentOperations);
        }

        /// <summary>
        /// Gives back what an operation took when it fails before its completion callback can run:
        /// its pins, its slot and its result, which releases any buffers it owns. Pins not yet
        /// taken, and a result not yet created, are null and skipped.
        /// </summary>
        /// <param name="result">the operation's result</param>
        /// <param name="pins">the pins taken for the operation</param>
        private void ReleaseFailedOperation(IDisposable result, params IBuffer[] pins)
        {
            foreach (var pin in pins)
            {
                if (pin != null)
                {
                    pin.Dispose();
                }
            }

            ReleaseOperationLock();

            if (result != null)
            {
                result.Dispose();
            }
        }
    }
}
