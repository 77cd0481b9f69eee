/*
 * Verifies a snapshot data file with a bounded producer and consumer. One long-running task reads
 * the allocated block ranges selected by the bitmap and pushes them into a queue. A second task
 * splits each range into data and metadata buffers and has the processing pipeline check them.
 * Both tasks share one linked cancellation source, and a checker failure cancels it so the
 * producer stops. The producer completes the queue in a finally block, so the checker's loop can
 * end. Mismatches are collected with file byte offsets and thrown together as one
 * InvalidOperationException.
 */
namespace Replay.Core.Implementation.O3E
{
  using System;
  using System.Collections.Concurrent;
  using System.Collections.Generic;
  using System.Globalization;
  using System.Linq;
  using System.Runtime.ExceptionServices;
  using System.Threading;
  using System.Threading.Tasks;

  using Common.Containers.Contracts.Buffers;
  using Common.Containers.Implementation.Buffers;
  using Common.O3E.Contracts;
  using Common.O3E.Contracts.DvmCompatibility;
  using Common.O3E.Implementation;
  using Common.O3E.Implementation.Internal;

  using Replay.Core.Contracts.O3E;
  using Replay.Core.Implementation.O3E.DR;

  using Replay.Logging;

  public class VolumeSnapshotIntegrityChecker : IVolumeSnapshotIntegrityChecker
  {
    /// <summary>
    /// Bounds the queue so the producer blocks once eight ranges wait to be checked, which caps how
    /// many read ranges are held in memory at once.
    /// </summary>
    private const int ItemsQueueCapacity = 8;

    private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

    private readonly SnapshotIntegrityCheckerParameters _parameters;

    public VolumeSnapshotIntegrityChecker(SnapshotIntegrityCheckerParameters parameters)
    {
      _parameters = parameters;
    }

    public void VerifyChecksum(CancellationToken cancellationToken, Action<ulong> progress)
    {
      // A linked source lets the checker stop the producer on failure without cancelling the
      // caller's token, while cancelling the caller's token still stops both tasks.
      var cts = cancellationToken.CreateLinkedSource();
      var localCancellationToken = cts.Token;

      using (var itemsQueue = new BlockingCollection<BlocksRange>(ItemsQueueCapacity))
      {
        var producerTask = Task.Factory.StartNew(() => RecordProducer(itemsQueue, localCancellationToken),
          localCancellationToken,
          TaskCreationOptions.LongRunning,
          TaskScheduler.Default);

        var checkerTask = Task.Factory.StartNew(() => RecordChecker(
          localCancellationToken,
          progress,
          itemsQueue,
          cts.Cancel,
          _parameters.LowLevelConfiguration.SnapshotCheckMaxErrors),
          localCancellationToken,
          TaskCreationOptions.LongRunning,
          TaskScheduler.Default);

        // WaitAll rethrows failures from either task wrapped in an AggregateException, and waiting
        // inside the using keeps the queue alive until both tasks have stopped.
        Task[] tasks = { producerTask, checkerTask };
        Task.WaitAll(tasks);
      }
    }

    private void RecordProducer(BlockingCollection<BlocksRange> detaMetadataEntries, CancellationToken cancellationToken)
    {
      // Record size is O3EConstants.BlockSize when encryption is on, otherwise 8192 bytes; items
      // per record is the read buffer size divided by it, truncated, so a 1048576-byte buffer with
      // 8192-byte records gives 128.
      uint recordMaxSizeInBytes = this._parameters.PipelineParameters.Encrypt ? O3EConstants.BlockSize : 8192u;
      uint itemsCountInRecord = this._parameters.LowLevelConfiguration.ReadBufferSize / recordMaxSizeInBytes;

      var dataFile = _parameters.DataFile;
      var bitmap = _parameters.Bitmap;
      var dataProducer = new O3ERecordsProducerFactory();

      try
      {
        // Reading file metadata and data from disk sequentially on a block-by-block basis
        foreach (var relevantAllocatedExtent in dataProducer.Create(dataFile, bitmap, recordMaxSizeInBytes, itemsCountInRecord, cancellationToken, "integrity checking"))
        {
          // Add blocks while eight ranges are queued and throws OperationCanceledException once
          // the token is cancelled.
          detaMetadataEntries.Add(relevantAllocatedExtent, cancellationToken);
        }
      }
      finally
      {
        // Completing in finally lets the checker's consuming loop finish even when production
        // fails or is cancelled.
        detaMetadataEntries.CompleteAdding();
      }
    }

    private void RecordChecker(CancellationToken cancellationToken, Action<ulong> progress, BlockingCollection<BlocksRange> detaMetadataEntries, Action cancelAction, uint maxErrorsCount = 16)
    {
      var recordMaxSizeInBytes = _parameters.PipelineParameters.Encrypt ? O3EConstants.BlockSize : 8192u;
      var dvmChecksumCheckErrors = new List<RecordCheckResult>();

      try
      {
        using (var pipeline = new O3ERecordProcessingPipeline(_parameters.PipelineParameters))
        {
          // The enumeration ends once adding is complete and the queue is empty, or throws if the
          // token is cancelled.
          foreach (var record in detaMetadataEntries.GetConsumingEnumerable(cancellationToken))
          {
            var blocksCount = record.BlocksCount;
            // Each block is split into 8192 bytes of raw data and MetadataBlockSize bytes of
            // metadata; buffers are pinned so their pointers stay valid during the pointer-based
            // calls.
            using (var recordDataBytes = record.DataBytes.Pin())
            using (var recordDataBuffer = new byte[blocksCount * 8192].Pin())
            using (var recordMetadataBuffer = new byte[blocksCount * O3EConstants.MetadataBlockSize].Pin())
            {
              O3EDataHelpers.DataBufferToRawDataAndMetadata(
                recordDataBuffer.Ptr,
                recordMetadataBuffer.Ptr,
                recordDataBytes.Ptr,
                blocksCount);

              try
              {
                pipeline.CheckRecordIntegrity(recordDataBuffer.Ptr, recordMetadataBuffer.Ptr, blocksCount, maxErrorsCount);
              }
              catch (O3EIntegrityCheckException ex)
              {
                // Offsets in the exception are block indexes within this range, so the range's
                // first block times record size supplies the byte base; BlockOffset 10 with
                // 8192-byte records gives base 81920.
                ProcessCheckResult(ex.CheckResults, dvmChecksumCheckErrors.Add, record.BlockOffset * recordMaxSizeInBytes, recordMaxSizeInBytes);
              }
            }

            if (progress != null)
            {
              // Progress grows by record size times block count, so 16 blocks of 8192 bytes report
              // 131072.
              progress((ulong)(recordMaxSizeInBytes * blocksCount));
            }

            // The limit is checked after each range, so the collected count can exceed
            // maxErrorsCount when one range adds several errors; throwing here skips all remaining
            // ranges.
            if (dvmChecksumCheckErrors.Count >= maxErrorsCount)
            {
              _logger.Error(
                "{0} errors found when the maximum number is {1}. Integrity check is skipped for the rest of the data.",
                dvmChecksumCheckErrors.Count,
                maxErrorsCount);
              ThrowOnError(dvmChecksumCheckErrors);
            }
          }

          // After the last range, any collected mismatches are reported together, and an empty
          // list means the check passed.
          ThrowOnError(dvmChecksumCheckErrors);
        }
      }
      catch (OperationCanceledException)
      {
        // Cancellation passes through unchanged; only other failures cancel the shared source.
        throw;
      }
      catch (Exception)
      {
        // Cancelling the linked source wakes a producer blocked on a full queue, so WaitAll can
        // return.
        cancelAction();
        throw;
      }
    }

    private void ThrowOnError(ICollection<RecordCheckResult> checkResults)
    {
      // Joins one description per failure with commas and inserts them, with the data file path,
      // into the localized mismatch message.
      if (checkResults.Any())
      {
        var exceptionStrings = string.Join(", ", CreateDescription(checkResults));
        throw new InvalidOperationException(string.Format(
          CultureInfo.InvariantCulture,
          O3ELocalization.ChecksumMismatchForFile,
          _parameters.DataFile.FullPath,
          exceptionStrings));
      }
    }

    private static void ProcessCheckResult(ICollection<RecordCheckResult> checkResults, Action<RecordCheckResult> action, ulong baseOffset, uint blockSize)
    {
      _logger.Error("{0} new failures found starting at {1} while checking data file integrity.", checkResults.Count, baseOffset);
      foreach (var result in checkResults)
      {
        var r = result;
        // Turns a block index within the range into a file byte offset: base 81920, index 3 and
        // 8192-byte blocks give 106496.
        r.Offset = baseOffset + r.Offset * blockSize;
        action(r);
      }
    }

    public static IEnumerable<string> CreateDescription(IEnumerable<RecordCheckResult> checkResults)
    {
      // Each result becomes one line with its offset and with the expected and current checksums,
      // each written as four hexadecimal key parts.
      return checkResults
        .Select(r => new { r, checksumArray = new DvmChecksumKey[] { r.ExpectedDvmChecksumKey, r.CurrentDvmChecksumKey }.Select(cs => string.Format(CultureInfo.InvariantCulture, "0x{0:x} 0x{1:x} 0x{2:x} 0x{3:x}", cs.Key1, cs.Key2, cs.Key3, cs.Key4)).ToArray() })
        .Select(a => string.Format(CultureInfo.InvariantCulture, "Integrity check failed at {0}. Expected/Current checksums {1}/{2} ", a.r.Offset, a.checksumArray[0], a.checksumArray[1])).ToList();
    }
  }
}
