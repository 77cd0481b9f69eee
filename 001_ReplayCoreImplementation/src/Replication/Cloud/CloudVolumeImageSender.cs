/*
 * Uploads one volume image to cloud storage as a file of 32 KB records built from the image's 8 KB
 * blocks, writing raw data only for the records the service reports as missing. Send locks the
 * image chain, mounts it, creates a full or differential remote file, and runs the two-stage
 * pipeline built by CreateReplicationTask. The producer walks the image's index entries in block
 * order, groups each aligned run of four blocks into an IndexEntriesGroup, fills gaps from the
 * parent chain or with id 0, and queues the groups in arrays of up to 1024 on a bounded
 * BlockingCollection. The consumer drains that queue with up to eight parallel workers, each
 * sending keys, writing the missing data and reporting progress. A failure in either stage cancels
 * a shared linked token so the other stage stops, and a final step closes the file, flushing it
 * only when nothing failed or was cancelled.
 */
namespace Replay.Core.Implementation.Replication.Cloud {
  using System;
  using System.Collections.Concurrent;
  using System.Collections.Generic;
  using System.ComponentModel;
  using System.Diagnostics;
  using System.Globalization;
  using System.Linq;
  using System.Threading;
  using System.Threading.Tasks;

  using global::Cloud.DRaaS.Common.Contracts.Nas;
  using global::Cloud.DRaaS.Common.Contracts.Nas.Internals;
  using global::Cloud.DRaaS.Common.Contracts.Transfer;
  using global::Cloud.DRaaS.Common.StorageService.Client;

  using Replay.Common.Containers.Contracts.Buffers;
  using Replay.Common.Containers.Contracts.Collections;
  using Replay.Common.Containers.Implementation.Buffers;
  using Replay.Common.Containers.Implementation.Collections;
  using Replay.Common.Containers.Implementation.Memory;
  using Replay.Common.Implementation.HashAlgorithms;
  using Replay.Common.Implementation.Utilities.RateCalculation;
  using Replay.Core.Contracts.DedupeVolumeManager;
  using Replay.Core.Contracts.RecoveryPoints;
  using Replay.Core.Implementation.CloudStorage;
  using Replay.Logging;

  [System.Diagnostics.CodeAnalysis.SuppressMessage(
    "Microsoft.Maintainability",
    "CA1506:AvoidExcessiveClassCoupling",
    Justification = "Very good")]
  public partial class CloudVolumeImageSender : IDisposable {
    /// <summary>
    /// Unit of the source image's block numbers; four of them make one target record.
    /// </summary>
    private const uint SourceRecordSize = 8192;

    /// <summary>
    /// Record size of the remote file; it must be a multiple of SourceRecordSize, as
    /// IndexEntriesGroup asserts, giving 32768 / 8192 = 4 source blocks per group, the same 4 that
    /// CreateNewIndexEntriesGroup aligns to.
    /// </summary>
    private const uint TargetRecordSize = 32768;

    // Number of records in the buffer.
    private const uint RecordsPerBuffer = 1024;

    /// <summary>
    /// The queue bound counts arrays, not groups: at most 64 arrays of up to 1024 groups wait at
    /// once, after which Add blocks the producer until a worker takes one.
    /// </summary>
    private const uint IndexEntriesCollectionCapacity = 64;

    // Be cautious with this number
    private const uint ParallelPipelinesNumber = 8;

    // This value is required by
    // DedupeStorageContainer.Interop.Container.Replication.replfileOps.MaxRecordsToSend
    private const uint MaxRecordsPerDvmOperation = 1024;

    private static readonly ILogger Logger = LoggerFactory.Instance.GetCurrentClassLogger();

    /// <summary>
    /// Shared by all parallel workers; each missing-block write records its byte count, and Rate
    /// goes to every progress callback.
    /// </summary>
    private readonly MultithreadTaskRateCalculator _rateCalculator;

    /// <summary>
    /// Every remote file call goes through this client, including concurrent calls from the
    /// parallel workers; only Dispose releases it, not Send.
    /// </summary>
    private readonly IStorageServiceReplicationClient _storageServiceClient;

    private readonly IVolumeImage _volumeImage;

    /// <summary>
    /// Supplies the snapshot file name and, when non-empty, the parent snapshot name that makes the
    /// upload differential.
    /// </summary>
    private readonly VolumeTransferInfo _volumeInfo;

    /// <summary>
    /// Guards _linkedCancellationTokenSource and _cancellationToken, which Send sets and clears
    /// while continuations on other threads read or cancel them.
    /// </summary>
    private readonly object _cancellationTokenSourceLock;

    /// <summary>
    /// Set only while Send runs; its token is the one both stages observe, so cancelling it stops
    /// the whole transfer without touching the caller's token.
    /// </summary>
    private CancellationTokenSource _linkedCancellationTokenSource;

    /// <summary>
    /// Caller's token, kept so cancellation by the caller can be told apart from internal
    /// cancellation after a failure.
    /// </summary>
    private CancellationToken _cancellationToken;

    private bool _disposed;

    /// <summary>
    /// These four totals are added with Interlocked by parallel workers and logged by Send once the
    /// pipeline completes; times are in milliseconds.
    /// </summary>
    private long _timeForWriteData;

    private long _timeForSendKeys;

    private long _keysSent;

    private long _bytesWritten;

    /// <summary>
    ///   Initializes a new instance of the <see cref="CloudVolumeImageSender" /> class.
    /// </summary>
    /// <param name="volumeImage">Volume image to transfer.</param>
    /// <param name="volumeInfo">Transfer info providing some advanced upload options.</param>
    /// <param name="storageServiceChannelFactory">Factory for the storage service.</param>
    [System.Diagnostics.CodeAnalysis.SuppressMessage(
      "Microsoft.Reliability",
      "CA2000:Dispose objects before losing scope", Justification = "As design")]
    public CloudVolumeImageSender(
      IVolumeImage volumeImage, VolumeTransferInfo volumeInfo, IStorageServiceClientFactory storageServiceChannelFactory) {
      _volumeImage = volumeImage;
      _volumeInfo = volumeInfo;
      _cancellationTokenSourceLock = new object();
      _storageServiceClient = storageServiceChannelFactory.CreateReplicationClient();
      _rateCalculator = new MultithreadTaskRateCalculator();
    }

    /// <summary>
    ///   Sends the volume image.
    /// </summary>
    ///
    /// <param name="progressCallback">Action with progress information.</param>
    /// <param name="cancellationToken">Cancellation token to cancel operation.</param>
    public void Send(Action<ulong, ulong, double> progressCallback, CancellationToken cancellationToken) {
      // The chain lock is held for the whole transfer, including both mounts and the pipeline
      // wait, and released when this using block ends.
      using (_volumeImage.LockChain(VolumeImageLockPurposeFlags.ReadOperation | VolumeImageLockPurposeFlags.RawImageBrowsing)) {
        Logger.Debug("Transferring of volume image {0} started", _volumeImage.DisplayName);

        // For a base image the second mount is the same object as the first; otherwise it covers
        // the full chain and is used to look up blocks the image lacks and to read keys and raw
        // data.
        using (var mount = _volumeImage.MountReadOnlyRaw())
        using (var fullChainMount = this.MountFullChain(mount))
        {
          // The remote file is created before any task starts, so a creation failure throws here
          // and no pipeline runs.
          var fileHandle = CreateFileForVolumeImage(mount);
          Task replicationTask;
          // Setting the token fields and creating the tasks under the lock keeps a continuation
          // that calls CancelAllWorkerTasks from seeing a half-initialized state.
          lock (_cancellationTokenSourceLock) {
            _cancellationToken = cancellationToken;
            _linkedCancellationTokenSource = cancellationToken.CreateLinkedSource();
            replicationTask = CreateReplicationTask(
              mount, fullChainMount, fileHandle, _linkedCancellationTokenSource.Token, progressCallback);
          }

          try {
            // Wait rethrows any failure of the pipeline, including the close step, wrapped in an
            // AggregateException; cancellation surfaces the same way.
            replicationTask.Wait();
            Logger.Info("Total keys sent '{0}' took '{1}' milliseconds", _keysSent, _timeForSendKeys);
            Logger.Info("Total bytes sent '{0}' took '{1}' milliseconds", _bytesWritten, _timeForWriteData);
          } finally {
            // Clearing the source under the lock tells later CancelAllWorkerTasks calls that the
            // transfer is over, so they only log a warning.
            lock (_cancellationTokenSourceLock) {
              if (_linkedCancellationTokenSource != null) {
                _linkedCancellationTokenSource.Dispose();
                _linkedCancellationTokenSource = null;
              }
            }
          }
        }
      }
    }

    /// <summary>
    ///   Releases unmanaged and - optionally - managed resources.
    /// </summary>
    public void Dispose() {
      this.Dispose(true);
      GC.SuppressFinalize(this);
    }

    /// <summary>
    ///   Releases unmanaged and - optionally - managed resources.
    /// </summary>
    /// <param name="disposing"><c>true</c> to release both managed and unmanaged resources; <c>false</c> to release only
    /// unmanaged resources.</param>
    protected virtual void Dispose(bool disposing) {
      // ReSharper disable once InvertIf
      if (disposing) {
        // The flag makes repeated Dispose calls release the storage client once.
        if (!_disposed) {
          _storageServiceClient.Dispose();
          _disposed = true;
        }
      };
    }

    /// <summary>
    /// Producer stage: walks the image's index entries in ascending block order, packs each aligned
    /// run of four blocks into an IndexEntriesGroup and passes complete groups to
    /// AddIndexEntriesGroup. Blocks inside a group that the image lacks get their record id from
    /// the parent chain, or 0 for a base image. Cancellation passes through unchanged; any other
    /// error is logged and rethrown wrapped in InvalidOperationException.
    /// </summary>
    [System.Diagnostics.CodeAnalysis.SuppressMessage(
      "Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity", Justification = "it's ok")]
    private void GenerateIndexEntries(
      BlockingCollection<IndexEntriesGroup[]> indexEntriesToProcess, IVolumeImageReadOnlyRawMount mount, IVolumeImageReadOnlyRawMount chainMount,
      CancellationToken cancellationToken) {
      var recordOffsetIdPairsBuffer = new IndexEntriesGroup[RecordsPerBuffer];
      var hasParent = false;
      IVolumeImageReadOnlyFullRawMount chainFullMount = null;
      // Only a non-base image has a parent chain to consult; for a base image chainFullMount stays
      // null.
      if (!mount.VolumeImage.IsBaseImage) {
        hasParent = true;
        chainFullMount = (IVolumeImageReadOnlyFullRawMount)chainMount;
      }

      try {
        Logger.Debug("Reading index entries for volume image {0} started", _volumeImage.DisplayName);
        uint recordInBuffer = 0;
        IndexEntriesGroup currentGroup = null;
        foreach (
          var recordOffsetIdPair in GetMountIndexEntries(mount)) {
          cancellationToken.ThrowIfCancellationRequested();
          // A null group means the previous one was queued; the new group is padded back to the
          // nearest multiple of four, e.g. entry 10 yields blocks 8 and 9 from the chain and then
          // 10.
          if (currentGroup == null) {
            currentGroup = CreateNewIndexEntriesGroup(recordOffsetIdPair, chainFullMount);
          } else {
            // With sorted entries, diff is the gap to the group's last block; 1 means the entry
            // simply extends the group.
            var diff = recordOffsetIdPair.Item1 - currentGroup.LastOriginalBlockNumber;
            if (diff == 1) {
              currentGroup.AddBlock(recordOffsetIdPair.Item1, recordOffsetIdPair.Item2);
            } else {
              var isAdded = false;
              // Fills the gap block by block until it reaches the entry or the group holds four
              // blocks. Example: group 8, 9 and entry 13: blocks 10 and 11 are filled from the
              // chain, the group completes and the loop stops before 13.
              for (var block = currentGroup.LastOriginalBlockNumber + 1; block <= recordOffsetIdPair.Item1 && !currentGroup.IsComplete;
                   block++) {
                if (recordOffsetIdPair.Item1 == block) {
                  currentGroup.AddBlock(recordOffsetIdPair.Item1, recordOffsetIdPair.Item2);
                  isAdded = true;
                } else {
                  var blockId = (ulong)0;
                  if (hasParent) {
                    chainFullMount.ReadIndexEntry(block, out blockId);
                  }

                  currentGroup.AddBlock(block, blockId);
                }
              }

              // When the gap ran past the group's end, the full group is queued and the entry
              // starts a new aligned group; for entry 13 that group holds 12, from the chain, and
              // 13.
              if (!isAdded && currentGroup.IsComplete) {
                AddIndexEntriesGroup(indexEntriesToProcess, cancellationToken, currentGroup, ref recordOffsetIdPairsBuffer, ref recordInBuffer);
                currentGroup = CreateNewIndexEntriesGroup(recordOffsetIdPair, chainFullMount);
              }
            }
          }

          // Covers every path above: a group completed by extension, by gap filling that reached
          // the entry, or a fresh group such as 8, 9, 10, 11 created for entry 11 is queued as
          // soon as it has four blocks.
          if
            (currentGroup.IsComplete) {
            AddIndexEntriesGroup(indexEntriesToProcess, cancellationToken, currentGroup, ref recordOffsetIdPairsBuffer, ref recordInBuffer);
            currentGroup = null;
          }
        }

        // Complete group
        if (currentGroup != null) {
          // The last open group is padded forward past the final entry, e.g. last block 17 adds 18
          // and 19, so every queued group holds four blocks.
          var remainingBlock = currentGroup.LastOriginalBlockNumber + 1;
          while (!currentGroup.IsComplete) {
            var blockId = (ulong)0;
            if (hasParent) {
              chainFullMount.ReadIndexEntry(remainingBlock, out blockId);
            }

            currentGroup.AddBlock(remainingBlock, blockId);
            remainingBlock++;
          }

          AddIndexEntriesGroup(indexEntriesToProcess, cancellationToken, currentGroup, ref recordOffsetIdPairsBuffer, ref recordInBuffer);
          currentGroup = null;
        }

        // Add the last part
        if (recordInBuffer != 0) {
          // The partial last array is trimmed to its used length, so consumers never see null
          // slots.
          var lastRecordsOffsetIdPairsBuffer = recordOffsetIdPairsBuffer.Take((int)recordInBuffer).ToArray();
          indexEntriesToProcess.Add(lastRecordsOffsetIdPairsBuffer, cancellationToken);
        }
      } catch (OperationCanceledException) {
        // Rethrown unchanged so the task ends Canceled instead of Faulted and the cancellation is
        // not logged as an error.
        throw;
      } catch (Exception ex) {
        var message = string.Format(
          CultureInfo.InvariantCulture, "Reading index entries for volume image {0} failed", _volumeImage.DisplayName);
        Logger.ErrorException(ex, message);
        throw new InvalidOperationException(message, ex);
      }

      Logger.Debug("Reading index entries for volume image {0} successfully finished", _volumeImage.DisplayName);
    }

    /// <summary>
    /// Consumer stage: runs SendIndexEntriesBlock for each queued array with at most eight arrays
    /// in flight. The consuming enumerable ends once the producer has called CompleteAdding and the
    /// queue is empty, and throws if the token is cancelled, which also stops Parallel.ForEach.
    /// </summary>
    private void SendIndexEntries(
      BlockingCollection<IndexEntriesGroup[]> indexEntriesToProcess, IVolumeImageReadOnlyRawMount fullChainMout, IWriteFileHandle fileHandle,
      CancellationToken cancellationToken, Action<ulong, ulong, double> progressCallback)
    {
      var parallelOptions = new ParallelOptions {
                                                  CancellationToken = cancellationToken,
                                                  MaxDegreeOfParallelism = (int)ParallelPipelinesNumber
                                                };

      var partitioner = System.Collections.Concurrent.Partitioners.SingleItemPartitioner.Create(indexEntriesToProcess.GetConsumingEnumerable(cancellationToken));
      Logger.Debug("Volume image {0} sending started", _volumeImage.DisplayName);
      Parallel.ForEach(
        partitioner, parallelOptions, indexEntriesBlock => {
                                   SendIndexEntriesBlock(fileHandle, fullChainMout, indexEntriesBlock, cancellationToken, progressCallback);
                                 });
      Logger.Debug("Volume image {0} sending finished", _volumeImage.DisplayName);
    }

    /// <summary>
    /// Handles one array of groups: sends one key per group and gets back the ones the service
    /// lacks, fetches and writes raw data for those groups only, then reports progress for the
    /// whole array. Several workers run this at once, hence the Interlocked counters.
    /// </summary>
    private void SendIndexEntriesBlock(
      IWriteFileHandle fileHandle, IVolumeImageReadOnlyRawMount fullChainMout, IndexEntriesGroup[] indexEntriesGroups, CancellationToken cancellationToken,
      Action<ulong, ulong, double> progressCallback) {
      // The packing below reads each group's DedupeKey and SpeculativeRecordId, so they must be
      // filled before it.
      ReadDedupeKeys(fullChainMout, indexEntriesGroups);
      cancellationToken.ThrowIfCancellationRequested();
      ulong totalBytesWritten;
      MissingBlockInfo[] missingBlocks;
      var stopWatch = new Stopwatch();
      try {
        // MD5 and SHA-256 digest lengths, 16 + 32 = 48 bytes by those standards: group i takes
        // bytes i*48 to i*48+47, so 1024 groups need 49152 bytes.
        var digestLength = HashAlgorithms.MD5HashLength + HashAlgorithms.SHA256HashLength;
        var recordOffsetIdPairs = new ulong[indexEntriesGroups.Length];
        var recordOffsets = new ulong[indexEntriesGroups.Length];
        var buffer = new byte[digestLength*indexEntriesGroups.Length];
        using (var pinnedDataBuffer = buffer.Pin()) {
          for (var i = 0; i < indexEntriesGroups.Length; i++) {
            var indexEntriesGroup = indexEntriesGroups[i];
            // The three arrays are parallel: index i holds the same group's id, target block
            // offset and key, which lets the service's missing-block numbers index back into
            // indexEntriesGroups.
            recordOffsetIdPairs[i] = indexEntriesGroup.SpeculativeRecordId;
            recordOffsets[i] = indexEntriesGroup.BlockOffset;
            using (var dedupeKeyBuffer = indexEntriesGroup.DedupeKey.Pin()) {
              MemoryHelpers.MemoryCopy(dedupeKeyBuffer.Ptr, (IntPtr.Add(pinnedDataBuffer.Ptr, (int)(i*digestLength))), digestLength);
            }
          }
        }

        stopWatch.Start();
        Logger.Trace("Sending keys and return missing (file name {0}) started", fileHandle.FileHandleId.Name);
        // totalBytesWritten and missingBlocks feed WriteMissingBlocks below; an empty
        // missingBlocks means no raw data is read or written for this array.
        _storageServiceClient.SendKeysAndReturnMissing(
          fileHandle, recordOffsets, recordOffsetIdPairs, buffer, out totalBytesWritten, out missingBlocks);
        Logger.Trace("Sending keys and return missing (file name {0}) successfully finished", fileHandle.FileHandleId.Name);
        Interlocked.Add(ref _keysSent, recordOffsets.Length);
        Interlocked.Add(ref _timeForSendKeys, stopWatch.ElapsedMilliseconds);
      } catch (Exception ex) {
        Logger.DebugException(ex, "Sending keys and return missing (file name {0}) failed", fileHandle.FileHandleId.Name);
        throw;
      }

      cancellationToken.ThrowIfCancellationRequested();
      if (missingBlocks.Length != 0) {
        var missingRecords = new IndexEntriesGroup[missingBlocks.Length];
        var index = 0;
        foreach (
          var missingBlock in missingBlocks) {
          // RelativeOffset is the group's position within the array just sent, so missingRecords
          // keeps the service's order.
          missingRecords[index++] = indexEntriesGroups[missingBlock.BlockNumber.RelativeOffset];
        }

        byte[] rawData;
        // Raw data is read only for the missing groups, so read cost follows the number of missing
        // groups rather than the number sent.
        ReadRawRecords(fullChainMout, missingRecords.ToArray(), out rawData);

        try {
          // Collect the necessary data for missing blocks...and start uploading.
          stopWatch.Restart();
          Logger.Trace("Writing missing blocks (file name {0}) started", fileHandle.FileHandleId.Name);

          // The observation covers only the write call and credits missingBlocks * 32768 bytes,
          // e.g. 100 missing groups count as 3276800.
          var observation = _rateCalculator.StartObservation();

          _storageServiceClient.WriteMissingBlocks(
            fileHandle,
            totalBytesWritten,
            missingBlocks,
            rawData,
            missingRecords.Select(x => x.RecordMetadata).ToArray());

          _rateCalculator.FinishObservation(observation, ((ulong)missingBlocks.Length) * TargetRecordSize);

          Logger.Trace("Writing missing blocks (file name {0}) successfully finished", fileHandle.FileHandleId.Name);
          // Adds the length of the raw buffer actually sent, not the record-size product given to
          // the rate calculator.
          Interlocked.Add(ref _bytesWritten, rawData.Length);
          Interlocked.Add(ref _timeForWriteData, stopWatch.ElapsedMilliseconds);
        } catch (Exception ex) {
          Logger.DebugException(ex, "Writing missing blocks (file name {0}) failed", fileHandle.FileHandleId.Name);
          throw;
        }
      }

      // Reports the array's full size and the uploaded part, both in target-record bytes: 1024
      // groups with 100 missing give 33554432 and 3276800; with none missing the second value is
      // 0.
      progressCallback((ulong)indexEntriesGroups.Length * TargetRecordSize, ((ulong)missingBlocks.Length) * TargetRecordSize, _rateCalculator.Rate);
    }

    /// <summary>
    /// Creates the remote file sized to the image's allocated blocks, converted from 8 KB to 32 KB
    /// units, e.g. 100 target blocks give a 3276800-byte file. A non-empty parent snapshot name
    /// makes it a differential file based on that parent; otherwise a standalone file with 32 KB
    /// records is created. Failures are logged and rethrown.
    /// </summary>
    private IWriteFileHandle CreateFileForVolumeImage(IVolumeImageMount mount) {
      var isIncremental = !string.IsNullOrEmpty(_volumeInfo.ParentSnapshotFileName);
      IWriteFileHandle fileHandle;
      try {
        Logger.Debug("Starting creation {0} file for volume image {1}", _volumeImage.Status, _volumeImage.DisplayName);
        var allocatedBlocks = mount.GetAllocatedBlocks();
        var targetAllocatedBlocks = allocatedBlocks.TranslateUnits(SourceRecordSize, TargetRecordSize);
        fileHandle = isIncremental
                       ? _storageServiceClient.CreateDifferentialFile(
                         _volumeInfo.SnapshotFileName,
                         targetAllocatedBlocks.Count * TargetRecordSize,
                         targetAllocatedBlocks,
                         _volumeInfo.ParentSnapshotFileName,
                         null)
                       : _storageServiceClient.CreateFile(
                         _volumeInfo.SnapshotFileName,
                         targetAllocatedBlocks.Count * TargetRecordSize,
                         TargetRecordSize,
                         targetAllocatedBlocks,
                         null);
        Logger.Debug(
          "{0} file {1} for volume image {2} successfully created", _volumeImage.Status, fileHandle.FileHandleId.Name,
          _volumeImage.DisplayName);
      } catch (Exception ex) {
        Logger.DebugException(ex, "Starting creation {0} file for volume image {1} failed", _volumeImage.Status, _volumeImage.DisplayName);
        throw;
      }

      return fileHandle;
    }

    /// <summary>
    /// Closes the remote file, passing flush through; the replication task passes false after any
    /// error or cancellation. Errors are logged and rethrown so the caller can combine them with
    /// earlier failures.
    /// </summary>
    private void CloseFile(IWriteFileHandle fileHandle, bool flush = true)
    {
      try
      {
        Logger.Debug("Starting closing file {0}", fileHandle.FileHandleId.Name);
        _storageServiceClient.CloseFile(fileHandle, flush);
        Logger.Debug("File {0} successfully closed", fileHandle.FileHandleId.Name);
      }
      catch (Exception ex)
      {
        Logger.DebugException(ex, "Closing file {0} failed", fileHandle.FileHandleId.Name);
        throw;
      }
    }

    /// <summary>
    /// Runs from continuations when either stage ends abnormally; cancelling the linked source
    /// stops the other stage, whose queue calls and Parallel.ForEach observe that token. Repeated
    /// calls, and calls after Send has cleared the source, only log.
    /// </summary>
    private void CancelAllWorkerTasks() {
      lock (_cancellationTokenSourceLock) {
        if (_linkedCancellationTokenSource == null) {
          Logger.Warn(
            "Cancellation of all worker tasks of volume image sender was requested for volume image '{0}' after it was finished.",
            _volumeImage.DisplayName);
          return;
        }
        if (_linkedCancellationTokenSource.IsCancellationRequested) {
          Logger.Debug(
            "Cancellation of all worker tasks of volume image sender is already requested for volume image '{0}'.",
            _volumeImage.DisplayName);
          return;
        }

        Logger.Debug(
          "Cancelling all worker tasks of volume image sender for volume image '{0}'.", _volumeImage.DisplayName);
        _linkedCancellationTokenSource.Cancel();
      }
    }

    /// <summary>
    /// Combines the failures of both stages into one AggregateException. When only the internal
    /// source was cancelled, the OperationCanceledExceptions it caused are dropped so the failure
    /// that triggered it is reported alone; when the caller cancelled, they are kept. Nothing is
    /// thrown if no exceptions remain.
    /// </summary>
    private void ThrowIfErrorOccured(IEnumerable<AggregateException> taskExceptions) {
      // Materialized once because the sequence is enumerated twice below.
      var aggregateExceptions = taskExceptions as IList<AggregateException> ?? taskExceptions.ToList();
      if (!aggregateExceptions.Any()) {
        return;
      }
      var exceptions = aggregateExceptions.SelectMany(aggregateException => aggregateException.Flatten().InnerExceptions, (aggregateException, innerException) => innerException).ToList();
      if (IsLinkedCancalletionRequestedOnly())
      {
        exceptions.RemoveAll(ex => ex is OperationCanceledException);
      }
      if (exceptions.Any())
      {
        var totalException = new AggregateException(exceptions);
        throw totalException;
      }
    }

    /// <summary>
    /// True when the linked source is cancelled but the caller's token is not, meaning
    /// CancelAllWorkerTasks cancelled it after a failure; read under the same lock Send uses to
    /// clear the source.
    /// </summary>
    private bool IsLinkedCancalletionRequestedOnly() {
      lock (_cancellationTokenSourceLock) {
        return _linkedCancellationTokenSource != null && _linkedCancellationTokenSource.IsCancellationRequested && !_cancellationToken.IsCancellationRequested;
      }
    }

    /// <summary>
    /// Wires producer and consumer around the bounded queue and returns a task that ends after the
    /// remote file is closed. Both stages run as long-running tasks on the linked token, and either
    /// one ending abnormally triggers CancelAllWorkerTasks. After both end, the queue is disposed
    /// and errors are combined, then the file is closed.
    /// </summary>
    private Task CreateReplicationTask(
      IVolumeImageReadOnlyRawMount mount, IVolumeImageReadOnlyRawMount fullChainMount, IWriteFileHandle fileHandle, CancellationToken cancellationToken,
      Action<ulong, ulong, double> progressCallback)
    {
        var indexEntriesToProcess = new BlockingCollection<IndexEntriesGroup[]>(
          (int)IndexEntriesCollectionCapacity);

      // Produce all the data in parallel
      var firstPartTask = Task.Factory.StartNew(
        () => GenerateIndexEntries(indexEntriesToProcess, mount, fullChainMount, cancellationToken), cancellationToken,
        TaskCreationOptions.LongRunning, TaskScheduler.Default);
      // Calling CompleteAdding only after a successful producer run lets the consumer's enumerable
      // finish; after a failure the consumer is stopped through cancellation instead.
      firstPartTask.ContinueWith(
        antecedent => indexEntriesToProcess.CompleteAdding(),
        TaskContinuationOptions.NotOnFaulted | TaskContinuationOptions.NotOnCanceled | TaskContinuationOptions.ExecuteSynchronously);
      // NotOnRanToCompletion matches both Faulted and Canceled, so any abnormal end of the
      // producer cancels the consumer.
      firstPartTask.ContinueWith(antecedent => CancelAllWorkerTasks(), TaskContinuationOptions.NotOnRanToCompletion | TaskContinuationOptions.ExecuteSynchronously);

      var secondPartTask = Task.Factory.StartNew(
         () => SendIndexEntries(indexEntriesToProcess, fullChainMount, fileHandle, cancellationToken, progressCallback), cancellationToken,
        TaskCreationOptions.LongRunning, TaskScheduler.Default);
      secondPartTask.ContinueWith(antecedent => CancelAllWorkerTasks(), TaskContinuationOptions.NotOnRanToCompletion | TaskContinuationOptions.ExecuteSynchronously);

      var tasks = new[] { firstPartTask, secondPartTask };
      // Both stages have finished with the queue here, so it can be disposed. A Canceled task
      // carries no Exception, so the explicit check turns pure cancellation into an exception for
      // the close step.
      var whenAllTasks = Task.Factory.ContinueWhenAll(
        tasks, antecedent => {
                 indexEntriesToProcess.Dispose();
                 ThrowIfErrorOccured(antecedent.Where(x => x.Exception != null).Select(x => x.Exception));
                 if (antecedent.Any(x => x.Status == TaskStatus.Canceled)) {
                   throw new OperationCanceledException();
                 }
               });

      var writeTask = whenAllTasks.ContinueWith(
        antecedent => {
                         // Any error or cancellation shows up as an exception here, so the file is
                         // closed without flushing. If closing fails too, its error joins the
                         // earlier non-cancellation errors; otherwise the earlier exception is
                         // rethrown after the file is closed.
                         var antecedentAbnormal = antecedent.Exception != null;
                         try {
                           CloseFile(fileHandle, !antecedentAbnormal);
                         } catch (Exception ex) {
                           if (antecedentAbnormal) {
                             var exceptions = new List<Exception>(antecedent.Exception.InnerExceptions.Where(x => !(x is OperationCanceledException)));
                             exceptions.Add(ex);
                             throw new AggregateException(exceptions);
                           }
                           throw;
                         }

                         if (antecedentAbnormal)
                         {
                            throw antecedent.Exception;
                         }
                       }); 
      return writeTask;
    }

    /// <summary>
    /// Starts a group aligned to a multiple of four blocks so its BlockOffset is exact: entry 10
    /// gives blocks 8 and 9 with ids read from chainMount, or 0 when it is null, then 10, and
    /// BlockOffset 2. An entry on a multiple of four starts the group with itself alone.
    /// </summary>
    private static IndexEntriesGroup CreateNewIndexEntriesGroup(
      Tuple<ulong, ulong> recordOffsetIdPair, IVolumeImageReadOnlyFullRawMount chainMount) {
      var newGroup = new IndexEntriesGroup();
      var diff = recordOffsetIdPair.Item1 % 4;
      if (diff == 0) {
        newGroup.AddBlock(recordOffsetIdPair.Item1, recordOffsetIdPair.Item2);
      } else
      {
        var prevBlock = (long)(recordOffsetIdPair.Item1 - diff);
        prevBlock = prevBlock < 0 ? 0 : prevBlock;
        for (var block = prevBlock; block <= (long)recordOffsetIdPair.Item1; block++) {
          if (block == (long)recordOffsetIdPair.Item1) {
            newGroup.AddBlock(recordOffsetIdPair.Item1, recordOffsetIdPair.Item2);
          } else {
            var blockId = (ulong)0;
            if (chainMount != null) {
              chainMount.ReadIndexEntry((ulong)block, out blockId);
            }

            newGroup.AddBlock((ulong)block, blockId);
          }
        }
      }

      return newGroup;
    }

    /// <summary>
    /// Yields (block number, record id) pairs. Entries of a base image pass through in the mount's
    /// order; for other images they are loaded into a list and sorted by block number first, since
    /// grouping expects ascending blocks.
    /// </summary>
    private static IEnumerable<Tuple<ulong, ulong>> GetMountIndexEntries(IVolumeImageReadOnlyRawMount mount) {
      if (mount.VolumeImage.IsBaseImage) {
        foreach (var entry in mount.GetIndexEntries()) {
          yield return entry;
        }
      } else {
        var entries = mount.GetIndexEntries().ToList();
        entries.Sort(
          (l, r) => l.Item1 < r.Item1 ? -1 : l.Item1 > r.Item1 ? 1 : 0);
        foreach (var entry in entries) {
          yield return entry;
        }
      }
    }

    /// <summary>
    /// Appends a group to the current array and, once it holds 1024, queues the array and starts a
    /// new one, updating the caller's buffer and count through ref. A fresh array is needed because
    /// a consumer now holds the queued one. Add blocks while the queue is full and throws on
    /// cancellation.
    /// </summary>
    private static void AddIndexEntriesGroup(
      BlockingCollection<IndexEntriesGroup[]> indexEntriesToProcess, CancellationToken cancellationToken, IndexEntriesGroup currentGroup,
      ref IndexEntriesGroup[] recordOffsetIdPairsBuffer, ref uint recordInBuffer) {
      recordOffsetIdPairsBuffer[recordInBuffer++] = currentGroup;
      if (recordInBuffer == RecordsPerBuffer) {
        indexEntriesToProcess.Add(recordOffsetIdPairsBuffer, cancellationToken);
        recordOffsetIdPairsBuffer = new IndexEntriesGroup[RecordsPerBuffer];
        recordInBuffer = 0;
      }
    }

    /// <summary>
    /// Starts an asynchronous key read for the current portion into dedupeKeys at the current
    /// position and advances the position by recordsInPortion * keySize, e.g. 1024 records with
    /// keySize 48 move it from 0 to 49152. The wrappers are disposed in a continuation after the
    /// read, and the task is added to tasks for the caller to wait on. onePortion is replaced, not
    /// cleared, because the started read still uses the old array.
    /// </summary>
    private static void EmitReadDedupeKeys(
      IVolumeImageReadOnlyRawMount mount,
      uint keySize,
      byte[] dedupeKeys,
      IList<Task> tasks,
      ref uint recordsInPortion,
      ref uint positionInDedupeKeys,
      ref ulong[] onePortion) {
      var originalPositionInDedupeKeys = positionInDedupeKeys;
      positionInDedupeKeys += recordsInPortion * keySize;

      var recordsBuffer = new AdHocBuffer<ulong>(onePortion);
      var dedupeKeysBuffer = new AdHocBuffer<byte>(dedupeKeys, originalPositionInDedupeKeys);

      var mountTask = mount.StartReadKeys(recordsBuffer, dedupeKeysBuffer, recordsInPortion);

      mountTask.ContinueWith(
        state => {
                  recordsBuffer.Dispose();
                  dedupeKeysBuffer.Dispose();
                });
      tasks.Add(mountTask);

      onePortion = new ulong[RecordsPerBuffer];
      recordsInPortion = 0;
    }

    /// <summary>
    /// Reads one portion's raw records synchronously, blocking on Result, into rawData and
    /// metadataBuffer at the current positions. The metadata position moves by the record count,
    /// the raw position by the count the read returns, and the portion count is reset so the caller
    /// can refill onePortion.
    /// </summary>
    private static void ReadRawData(
      IVolumeImageReadOnlyRawMount mount,
      byte[] rawData,
      RecordMetadata[] metadataBuffer,
      ulong[] onePortion,
      ref uint positionInMetadataBuffer,
      ref uint positionInRawDataBuffer,
      ref uint recordsInPortion) {
      using (var rawDataBufferOnePortion = new AdHocBuffer<byte>(rawData, positionInRawDataBuffer))
      using (var metadataBufferOnePortion = new AdHocBuffer<RecordMetadata>(metadataBuffer, positionInMetadataBuffer))
      using (var recordIdsBufferOnePortion = new AdHocBuffer<ulong>(onePortion)) {
        var recordsWrittenOnPortion = mount.StartReadRawRecords(rawDataBufferOnePortion, recordIdsBufferOnePortion, metadataBufferOnePortion, recordsInPortion).Result;
        positionInMetadataBuffer += recordsInPortion;
        positionInRawDataBuffer += recordsWrittenOnPortion;
        recordsInPortion = 0;
      }
    }

    /// <summary>
    /// Builds metadata with recordSize in OriginalSizeAndMode plus bits 24 and 25, CompressedSize
    /// 48 and fixed MD5 and SHA-256 key bytes; recordSize 32768 yields 0x3008000. With needData it
    /// also returns a 48-byte array holding fixed values at a few positions and zeros elsewhere;
    /// otherwise the data is null.
    /// </summary>
    private static unsafe void GetZeroRecordDataAndMetadata(
      uint recordSize, out NasRecordMetadata zeroRecordMetadata, bool needData, out byte[] zeroRecordData) {
      zeroRecordMetadata = new NasRecordMetadata();
      zeroRecordMetadata.OriginalSizeAndMode = recordSize;
      zeroRecordMetadata.OriginalSizeAndMode |= (1 << 24) | (1 << 25);
      zeroRecordMetadata.CompressedSize = 48;
      fixed (byte* md5Key = zeroRecordMetadata.DedupeKey.MD5Key) {
        md5Key[0] = 8;
        md5Key[1] = 41;
        md5Key[2] = 247;
        md5Key[3] = 23;
        md5Key[4] = 64;
        md5Key[5] = 170;
        md5Key[6] = 177;
        md5Key[7] = 171;
        md5Key[8] = 152;
        md5Key[9] = 179;
        md5Key[10] = 62;
        md5Key[11] = 174;
        md5Key[12] = 33;
        md5Key[13] = 222;
        md5Key[14] = 225;
        md5Key[15] = 34;
      }

      fixed (byte* sha256Key = zeroRecordMetadata.DedupeKey.SHA256Key) {
        sha256Key[0] = 185;
        sha256Key[1] = 94;
        sha256Key[2] = 169;
        sha256Key[3] = 8;
        sha256Key[4] = 104;
        sha256Key[5] = 43;
        sha256Key[6] = 108;
        sha256Key[7] = 63;
        sha256Key[8] = 64;
        sha256Key[9] = 246;
        sha256Key[10] = 113;
        sha256Key[11] = 7;
        sha256Key[12] = 239;
        sha256Key[13] = 159;
        sha256Key[14] = 166;
        sha256Key[15] = 228;
        sha256Key[16] = 191;
        sha256Key[17] = 121;
        sha256Key[18] = 91;
        sha256Key[19] = 202;
        sha256Key[20] = 129;
        sha256Key[21] = 240;
        sha256Key[22] = 39;
        sha256Key[23] = 222;
        sha256Key[24] = 19;
        sha256Key[25] = 45;
        sha256Key[26] = 235;
        sha256Key[27] = 66;
        sha256Key[28] = 91;
        sha256Key[29] = 21;
        sha256Key[30] = 154;
        sha256Key[31] = 210;
      }

      if (needData)
      {
        zeroRecordData = new byte[zeroRecordMetadata.CompressedSize];
        zeroRecordData[0] = 95;
        zeroRecordData[1] = 159;
        zeroRecordData[2] = 127;
        zeroRecordData[3] = 229;
        zeroRecordData[4] = 2;
        zeroRecordData[10] = 32;
        zeroRecordData[42] = 249;
        zeroRecordData[45] = 17;
      }
      else
      {
        zeroRecordData = null;
      }
    }

    /// <summary>
    /// A base image has no parents, so its own mount serves as the full chain; otherwise a separate
    /// full read-only mount is opened, which GenerateIndexEntries casts to
    /// IVolumeImageReadOnlyFullRawMount.
    /// </summary>
    private IVolumeImageReadOnlyRawMount MountFullChain(IVolumeImageReadOnlyRawMount volumeImageMount)
    {
      if (_volumeImage.IsBaseImage)
      {
        return volumeImageMount;
      }
      return _volumeImage.MountReadOnlyFullRaw();
    }

    private partial class IndexEntriesGroup {
      /// <summary>
      /// Block numbers, in order, of this group's consecutive source blocks; index i matches
      /// RecordIds[i].
      /// </summary>
      private readonly ulong[] _originalBlockNumbers;

      /// <summary>
      /// Blocks added so far, 0 to 4; LastOriginalBlockNumber needs at least one.
      /// </summary>
      private int _recordsCount;

      /// <summary>
      /// Both arrays get one slot per source block in a target record: 32768 / 8192 = 4.
      /// </summary>
      public IndexEntriesGroup() {
        Debug.Assert((TargetRecordSize % SourceRecordSize) == 0, "(TargetRecordSize % SourceRecordSize) == 0");
        RecordIds = new ulong[TargetRecordSize / SourceRecordSize];
        _originalBlockNumbers = new ulong[TargetRecordSize / SourceRecordSize];
      }

      public bool IsComplete { get; private set; }

      public ulong[] RecordIds { get; }

      public byte[] DedupeKey { get; private set; }

      public NasUglyRecordMetadata RecordMetadata { get; private set; }

      public ulong BlockOffset { get; private set; }

      /// <summary>
      /// Derives the group's 48-byte key from its four source records' keys: 4 * 48 = 192 bytes
      /// from offsetInBuffer are hashed with SHA-256 into bytes 0 to 31 and with MD5 into bytes 32
      /// to 47. SpeculativeRecordId is the XOR of 17 with the words read through ChecksumKey at the
      /// start of that key and DedupeKey right after it.
      /// </summary>
      private unsafe byte[] CalculateDedupeKeysInternal(byte[] originalRecordsDedupeKeys, uint offsetInBuffer) {
        var dedupeKeys = new byte[HashAlgorithms.MD5HashLength + HashAlgorithms.SHA256HashLength];
        var sizeOfRecordData = (HashAlgorithms.MD5HashLength + HashAlgorithms.SHA256HashLength) * 4u;
        using (var pinnedDedupeKey = dedupeKeys.Pin())
        using (var pinnedOriginalRecordDedupeKeys = originalRecordsDedupeKeys.Pin()) {
          HashAlgorithms.CalculateSHA256Hash(
            /*source*/pinnedOriginalRecordDedupeKeys.Ptr + (int) offsetInBuffer, sizeOfRecordData,
            /*target*/pinnedDedupeKey.Ptr + 0, HashAlgorithms.SHA256HashLength);

          HashAlgorithms.CalculateMD5Hash(
            /*source*/pinnedOriginalRecordDedupeKeys.Ptr + (int) offsetInBuffer, sizeOfRecordData,
            /*target*/pinnedDedupeKey.Ptr + (int) HashAlgorithms.SHA256HashLength, HashAlgorithms.MD5HashLength);

          var checksumKey = (ChecksumKey*) pinnedDedupeKey.Ptr.ToPointer();
          var originalKey = (DedupeKey*) ((byte*) pinnedDedupeKey.Ptr.ToPointer() + sizeof(ChecksumKey));
          SpeculativeRecordId = 17 ^ originalKey->Key1 ^ originalKey->Key2 ^ checksumKey->Key1 ^ checksumKey->Key2 ^
                                checksumKey->Key3 ^ checksumKey->Key4;
        }

        return dedupeKeys;
      }

      /// <summary>
      /// Throws while the group is empty, since index -1 is out of range; groups in use always hold
      /// at least one block.
      /// </summary>
      public ulong LastOriginalBlockNumber => _originalBlockNumbers[_recordsCount - 1];

      public ulong SpeculativeRecordId { get; private set; }

      /// <summary>
      /// Appends the next consecutive block; the first block fixes BlockOffset as block / 4, e.g.
      /// block 8 gives 2. IsComplete turns true on the fourth block, and a fifth call would overrun
      /// the arrays.
      /// </summary>
      public void AddBlock(ulong block, ulong recordId) {
        if (_recordsCount == 0) {
            // To simplify resplit operation keep alignment...
          BlockOffset = block/(TargetRecordSize/SourceRecordSize);
        }
        else {
          Debug.Assert(
            _originalBlockNumbers[_recordsCount - 1] + 1 == block, "_originalBlockNumbers[_recordsCount - 1] + 1 == block");
        }

        _originalBlockNumbers[_recordsCount] = block;
        RecordIds[_recordsCount] = recordId;
        _recordsCount++;
        IsComplete = (TargetRecordSize/SourceRecordSize) == _recordsCount;
      }

      /// <summary>
      /// Also sets SpeculativeRecordId; both must be set before SendIndexEntriesBlock packs the
      /// group.
      /// </summary>
      public void CalculateDedupeKeys(byte[] originalRecordsDedupeKeys, uint offsetInBuffer) {
        DedupeKey = CalculateDedupeKeysInternal(originalRecordsDedupeKeys, offsetInBuffer);
      }

      /// <summary>
      /// The metadata stored here is what WriteMissingBlocks receives for a missing group.
      /// </summary>
      public void CalculateRecordMetadata(RecordMetadata[] recordMetadata, uint offsetInBuffer) {
        RecordMetadata = CalculateRecordMetadataInternal(recordMetadata, offsetInBuffer);
      }
    }
  }
}
