using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Replay.Common.Containers.Implementation.Buffers;
using Replay.Common.Containers.Implementation.Collections;
using Replay.Common.O3E.Phantom.Contracts;
using Replay.Common.O3E.Phantom.Contracts.DvmCompatibility;
using Replay.Common.O3E.Phantom.Implementation;
using Replay.Common.O3E.Phantom.Implementation.Internal;
using Replay.Core.Contracts.O3E.Phantom;
using ILogger = Replay.Logging.ILogger;
using LoggerFactory = Replay.Logging.LoggerFactory;

namespace Replay.Core.Implementation.O3E.Phantom
{
   /// <summary>
   /// Allows to check the linkage information of a snapshot and fixes it in case it is not inconsistent
   /// to O3E true source.
   /// Additionally allows to check data integrity by reading all the data of a snapshot.
   /// The checker uses two thread to read and check the data in the snapshot.
   /// The reader thread reads the data in chunks of rough size defined with <see cref="O3ELowLevelConfiguration.ReadBufferSize"/> aligning it in a way that
   /// each chunk represents a complete sequence of O3E blocks so it may be checked in isolation.
   /// If the allocation bitmap is passed the reader skips blocks that are not allocated
   /// The checker thread check the data and metadata blocks and in case of error report it via exception.
   /// Blocks are transported to the checker via a simple queue.
   /// </summary>
   public class VolumeSnapshotIntegrityChecker : IVolumeSnapshotIntegrityChecker
   {
      private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();
      /// <summary>
      /// Bounds how many chunks the producer reads ahead; Add blocks once eight chunks wait
      /// unchecked, which caps memory use.
      /// </summary>
      private const int ItemsQueueCapacity = 8;

      private readonly SnapshotIntegrityCheckerParameters _parameters;

      public VolumeSnapshotIntegrityChecker(SnapshotIntegrityCheckerParameters parameters)
      {
         _parameters = parameters;
      }

      /// <summary>
      /// Verify the linkage of the data file and snapshot meta data file.
      /// Check the encryption flag and block size value against data file block size
      /// Compare the parent and child snapshot linkage with meta data file linkage and fix it on meta data file
      /// </summary>
      /// <param name="snapshot">Snapshot for integrity check</param>
      /// <param name="cancellationToken">Task CancellationToken</param>
      /// <param name="progress">Action to report progress</param>
      public void VerifyLinkage(IO3EVolumeSnapshot snapshot, CancellationToken cancellationToken,
         Action<ulong> progress)
      {
         try
         {
            var o3eSnapshot = (IO3EVolumeSnapshotInternal) snapshot;
            var specificationFromO3E = o3eSnapshot.Specification.O3ELinkage;
            var specificationFromFile = o3eSnapshot.ReadO3ELinkage();

            // Only the appliance linkage is taken as the source; each direction is fixed only when
            // the appliance name is non-empty and differs ignoring case.
            if (!specificationFromFile.Equals(specificationFromO3E))
            {
               if (!string.IsNullOrEmpty(specificationFromO3E.NextSnapshotName) && 
                  !string.Equals(specificationFromFile.NextSnapshotName, specificationFromO3E.NextSnapshotName, StringComparison.OrdinalIgnoreCase))
               {
                  _logger.Error("Child snapshot in ocarina linkage: {0} is different from our linkage: {1}",
                     specificationFromFile.NextSnapshotName,
                     specificationFromO3E.NextSnapshotName);
                  // If the named snapshot is not in the registry, the mismatch is only logged and
                  // the linkage stays as it is.
                  var childSnapshot = o3eSnapshot.VolumeSnapshotRegistry.FindSnapshotByName(specificationFromO3E.NextSnapshotName);
                  if (childSnapshot != null)
                  {
                     //Need to fix child snamphot linkage
                     o3eSnapshot.SetNextSnapshotAccordingToO3E(childSnapshot, true);
                  }
                  else
                  {
                     _logger.Error("Couldn't find next snapshot '{0}' in snapshot registry.", specificationFromO3E.NextSnapshotName);
                  }
               }

               if (!string.IsNullOrEmpty(specificationFromO3E.PreviousSnapshotName) && 
                  !string.Equals(specificationFromFile.PreviousSnapshotName, specificationFromO3E.PreviousSnapshotName, StringComparison.OrdinalIgnoreCase))
               {
                  _logger.Error("Parent snapshot in ocarina linkage: {0} is different from our linkage: {1}",
                     specificationFromFile.PreviousSnapshotName,
                     specificationFromO3E.PreviousSnapshotName);

                  var parentSnapshot =
                     o3eSnapshot.VolumeSnapshotRegistry.FindSnapshotByName(specificationFromO3E
                        .PreviousSnapshotName);
                  if (parentSnapshot != null)
                  {
                     //Need to fix perent snamphot linkage
                     o3eSnapshot.SetPreviousSnapshotAccordingToO3E(parentSnapshot, true);
                  }
                  else
                  {
                     _logger.Error("Couldn't find previous snapshot '{0}' in snapshot registry.", specificationFromO3E.PreviousSnapshotName);
                  }
               }
            }
         }
         catch (Exception e)
         {
            // Also reached when snapshot is not an IO3EVolumeSnapshotInternal; the exception is
            // logged and rethrown unchanged.
            _logger.ErrorException(e, "Linkage verification for snapshot {0}:{1} failed.", snapshot.Specification.Name, snapshot.Specification.Scid);
            throw;
         }
      }

      /// <summary>
      /// Verify the content of the data file by reding all allocated blocks from snapshot data file
      /// and comparing it with meta-data record
      /// </summary>
      /// <param name="cancellationToken">Task CancellationToken</param>
      /// <param name="progress">Action to report progress</param>
      public void VerifyChecksum(CancellationToken cancellationToken, Action<ulong> progress)
      {
         // Linked source lets the checker stop the producer through cts.Cancel without cancelling
         // the caller's token.
         var cts = cancellationToken.CreateLinkedSource();
         var localCancellationToken = cts.Token;
         try
         {
            // Disposed only after both tasks end, since WaitAll returns only then.
            using (var itemsQueue = new BlockingCollection<BlocksRange>(ItemsQueueCapacity))
            {
               // Both tasks block on the queue for the whole check, so LongRunning gives each its
               // own thread instead of a pool thread.
               var producerTask = Task.Factory.StartNew(() => RecordProducer(itemsQueue, localCancellationToken), localCancellationToken,
                                TaskCreationOptions.LongRunning, TaskScheduler.Default);
               var checkerTask = Task.Factory.StartNew(() => RecordChecker(localCancellationToken, progress, itemsQueue, cts.Cancel, _parameters.LowLevelConfiguration.SnapshotCheckMaxErrors), localCancellationToken,
                                TaskCreationOptions.LongRunning, TaskScheduler.Default);
               var tasks = new[]
               {
                  producerTask,
                  checkerTask
               };
               // Any task fault or cancellation surfaces here as an AggregateException, which is
               // logged and rethrown.
               Task.WaitAll(tasks);
            }
         }
         catch (Exception e)
         {
            _logger.Error("Data verification by reading of Snapshot {0} failed. Error: {1}", _parameters.DataFile.FullPath, e.Message);
            throw;
         }
      }

      private void RecordProducer(BlockingCollection<BlocksRange> detaMetadataEntries, CancellationToken cancellationToken)
      {
         var blockSize = _parameters.PipelineParameters.Encrypt ? O3EConstants.BlockSize : 8192;
         // Integer division rounds down, e.g. a ReadBufferSize of 1048576 with 8192-byte records
         // gives 128 records per chunk.
         var blocksCountPerChunk = _parameters.LowLevelConfiguration.ReadBufferSize / blockSize;

         var dataFile = _parameters.DataFile;
         var bitmap = _parameters.Bitmap;

         var producerFactory = new O3ERecordsProducerFactory();

         try
         {
            foreach (var blocksRange in producerFactory.Create(dataFile, bitmap, blockSize, blocksCountPerChunk, cancellationToken, "integrity checking"))
            {
               // Waits while the queue is full; cancellation ends the wait with
               // OperationCanceledException.
               detaMetadataEntries.Add(blocksRange, cancellationToken);
            }
         }
         finally
         {
            // Runs on failure too, so the checker's consuming loop ends instead of waiting
            // forever.
            detaMetadataEntries.CompleteAdding();
         }
      }

      void RecordChecker(CancellationToken cancellationToken, Action<ulong> progress, BlockingCollection<BlocksRange> detaMetadataEntries, Action cancelAction, uint maxErrorsCount = 16)
      {
         var blockSize = _parameters.PipelineParameters.Encrypt ? O3EConstants.BlockSize : 8192;
         var totalErrors = new List<RecordCheckResult>();
         try
         {
            using (var recordProcesingPipeline = new O3ERecordProcessingPipeline(_parameters.PipelineParameters))
            {
               foreach (var blocksRange in detaMetadataEntries.GetConsumingEnumerable(cancellationToken))
               {
                  //check recods - if integrity compromised an exception occurs.
                  var recordsCount = blocksRange.BlocksCount;
                  // Buffers are allocated per chunk, sized by that chunk's record count.
                  using (var dataBuffer = blocksRange.DataBytes.Pin()) //In order not to break read op do not use ToArray here!
                  using (var dataAlignedBuffer = new byte[recordsCount * 8192].Pin())
                  using (var metadataBuffer = new byte[recordsCount * O3EConstants.MetadataBlockSize].Pin())
                  {
                     O3EDataHelpers.DataBufferToRawDataAndMetadata(dataAlignedBuffer.Ptr, metadataBuffer.Ptr, dataBuffer.Ptr, recordsCount);
                     try
                     {
                        recordProcesingPipeline.CheckRecordIntegrity(dataAlignedBuffer.Ptr, metadataBuffer.Ptr, recordsCount, maxErrorsCount);
                     }
                     catch (O3EIntegrityCheckException snapshotIntegrityCheckException)
                     {
                        // Errors are collected, not thrown, so checking continues up to
                        // maxErrorsCount.
                        ProcessCheckResult(snapshotIntegrityCheckException.CheckResults, totalErrors.Add, blocksRange.BlockOffset * blockSize, blockSize);
                     }
                  }
                  // Progress counts stored bytes, including metadata when encrypted.
                  progress?.Invoke(blockSize * recordsCount);
                  // Check error count - if too many cancel everything
                  // Note that maxErrorsCount is a soft limit - i.e. the actual number of errors found can be higher.
                  // We don't want to process all ocnsuming collection and to waipe all data on disk, that's why breaking unless read th end
                  if(totalErrors.Count >= maxErrorsCount)
                  {
                     _logger.Error("{0} errors found when the maximum number is {1}. Integrity check is skipped for the rest of the data.", totalErrors.Count, maxErrorsCount);
                     // This throw reaches the general catch below, which cancels the producer.
                     ThrowOnError(totalErrors);
                  }
               }
               ThrowOnError(totalErrors);
            }
         }
         catch (OperationCanceledException)
         {
            // Consumer thread cancellation due to object disposal or other thread exception. no need to do cancelAction here
            throw;
         }
         catch (Exception)
         {
            //Stop the producer
            cancelAction();
            throw;
         }
      }

      /// <summary>
      /// An empty collection means no mismatch and no exception.
      /// </summary>
      private void ThrowOnError(ICollection<RecordCheckResult> checkResults)
      {
         if (checkResults.Any())
         {
            var fatalErrors = string.Join(", ", CreateDescription(checkResults));
            throw new InvalidOperationException(
               string.Format(CultureInfo.InvariantCulture, O3ELocalization.ChecksumMismatchForFile, _parameters.DataFile.FullPath, fatalErrors));
         }
      }

      private static void ProcessCheckResult(ICollection<RecordCheckResult> checkResults, Action<RecordCheckResult> action, ulong baseOffset, uint blockSize)
      {
         _logger.Error("{0} new failures found starting at {1} while checking data file integrity.", checkResults.Count, baseOffset);
         foreach (var checkRsult in checkResults)
         {
            var result = checkRsult;
            // Record index becomes a stored byte offset, e.g. BlockOffset 100, index 3, blockSize
            // 8192 gives 819200 + 24576 = 843776.
            result.Offset = baseOffset + result.Offset * blockSize;
            action(result);
         }
      }

      public static IEnumerable<string> CreateDescription(IEnumerable<RecordCheckResult> checkResults)
      {
         // One line per result: offset, then expected and current checksum keys as four hex parts
         // each.
         return checkResults.Select(r => new { r, checksumArray = new[] { r.ExpectedDvmChecksumKey, r.CurrentDvmChecksumKey }.Select(cs => string.Format(CultureInfo.InvariantCulture, "0x{0:x} 0x{1:x} 0x{2:x} 0x{3:x}", cs.Key1, cs.Key2, cs.Key3, cs.Key4)).ToArray() }).Select(a => string.Format(CultureInfo.InvariantCulture, "Integrity check failed at {0}. Expected/Current checksums {1}/{2} ", a.r.Offset, a.checksumArray[0], a.checksumArray[1])).ToList();
      }
   }
}
