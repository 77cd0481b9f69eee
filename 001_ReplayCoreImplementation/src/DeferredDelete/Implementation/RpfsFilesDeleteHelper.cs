/*
 * Moves deleted file versions through a persistent deletion queue and then removes their files.
 * PutFileVersionInQueue strips a version from metadata and queues its index, file-version and
 * custom-metadata file ids. RemoveRpfsFilesFromQueue works on the head entry while the repository
 * is mounted, advancing and committing its state (ProcessingStarted, FileDeletionStarted,
 * DeletedCompletely) so that an interrupted run resumes from the committed state. It dequeues an
 * entry only when the run was not canceled. For index files, the referenced records are deleted in
 * batches of up to 1024. Each batch's index range is erased before the batch is deleted, and the
 * scan position is saved in the entry's additional data so that a later run can skip work already
 * done.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using System.Threading.Tasks;
using Replay.Core.Contracts.DeferredDelete;
using Replay.Core.Implementation;
using Replay.Core.Implementation.DeferredDelete.Contracts;
using Replay.Core.Implementation.RecoveryPoints;
using Replay.Core.Implementation.Repositories;
using Replay.Core.Implementation.Repositories.FileAbstraction;
using Replay.Core.Implementation.Repositories.FileAbstraction.Indexes;
using Replay.Common.Containers.Contracts.Buffers;
using Replay.Common.Containers.Implementation.Buffers;
using Replay.Localization.Base.Contracts;
using Replay.Core.Contracts.DedupeVolumeManager;
using Replay.Logging;

namespace Replay.Core.Implementation.DeferredDelete.Implementation
{
   public class RpfsFilesDeleteHelper
   {
      /// <summary>
      /// Each record counts as 8192 bytes, both for progress reporting and for turning the
      /// byte-based delete interval into a record count.
      /// </summary>
      private const UInt32 BytesPerRecord = 8192;

      private readonly IDvmRepositoryInternal _repository;
      private readonly IRpfsFilesDeletionQueue _deletionQueue;
      private readonly UInt64 _deleteInterval;
      private readonly IFileVersionDeleteHelper _deleteHelper;
      private readonly CancellationToken _cancellationToken;
      private readonly Replay.Common.Contracts.ProgressCallback _incrementalProgressCallback;
      private readonly DeferredDeleteErrorCallback _deferredDeleteErrorCallback;
      private static readonly ILogger Logger = LoggerFactory.Instance.GetCurrentClassLogger();

      public RpfsFilesDeleteHelper(IDvmRepositoryInternal repository, UInt64 deleteInterval, CancellationToken cancellationToken, Replay.Common.Contracts.ProgressCallback incrementalProgressCallback, DeferredDeleteErrorCallback deferredDeleteErrorCallback, IFileVersionDeleteHelper deleteHelper)
      {
         _repository = repository;
         _deletionQueue = _repository.DeletionQueue;
         _deleteHelper = deleteHelper;
         // Integer division: an interval of 1073741824 bytes becomes 131072 records, and anything
         // under 8192 becomes 0, so every full batch saves its position.
         _deleteInterval = deleteInterval / BytesPerRecord;
         _cancellationToken = cancellationToken;
         _incrementalProgressCallback = incrementalProgressCallback;
         _deferredDeleteErrorCallback = deferredDeleteErrorCallback;
      }

      public void PutFileVersionInQueue(IFileVersionInternal version)
      {
         var fileId = version.Number;
         var customMetadataFileId = version.Specification.CustomMetadataRpfsFileId;
         var indexRpfsFileId = version.Specification.IndexRpfsFileId;
         Logger.Trace("Deleting file version number {0}. Custom metadata ID: {1}, index file ID: {2}, repository: {3}",
                      fileId, customMetadataFileId, indexRpfsFileId, _repository.Name);
         // The version is removed from metadata and flushed before any of its files is queued.
         _deleteHelper.RemoveVersionFromMetadata(version);
         version.Flush();

         // Entries are queued as index, then file version, then custom metadata, and a single
         // Commit persists all three together.
         _deletionQueue.Enqueue(new DeleteQueueEntryV2(indexRpfsFileId, RpfsFileType.Index, DeleteQueueProcessingState.ToBeProcessed, 0));
         _deletionQueue.Enqueue(new DeleteQueueEntryV2(fileId, RpfsFileType.FileVersion, DeleteQueueProcessingState.ToBeProcessed, 0));
         _deletionQueue.Enqueue(new DeleteQueueEntryV2(customMetadataFileId, RpfsFileType.CustomMetadata, DeleteQueueProcessingState.ToBeProcessed, 0));
         _deletionQueue.Commit();
      }

      public void RemoveRpfsFilesFromQueue()
      {
         DeleteQueueEntryV2 entry;
         // Mount status is checked again before each entry, and an empty queue ends the loop.
         while (_repository.Status == Replay.Core.Contracts.Repositories.RepositoryStatus.Mounted && _deletionQueue.TryPeek(out entry))
         {
            Logger.Debug("Handling rpfs entry with file id {0}, file type is {1} and deletion state is {2}", entry.RpfsFileId, entry.FileType, entry.State);
            try
            {
               switch (entry.State)
               {
                  case DeleteQueueProcessingState.ToBeProcessed:
                  case DeleteQueueProcessingState.ProcessingStarted:
                     try
                     {
                        ProcessingRpfsFile(entry);
                     }
                     finally
                     {
                        // This runs even when processing throws, so the file is still deleted
                        // unless the run was canceled.
                        if (!_cancellationToken.IsCancellationRequested)
                        {
                           DeleteRpfsFile(entry);
                        }
                     }
                     break;
                  // The state left by an interrupted deletion is only logged; the finally block
                  // below then dequeues the entry without deleting the file again.
                  case DeleteQueueProcessingState.FileDeletionStarted:
                     Logger.Warn("File type {0} with id {1} has not deleted completely", entry.FileType, entry.RpfsFileId);
                     break;
                  case DeleteQueueProcessingState.DeletedCompletely:
                     Logger.Debug("File type {0} with id {1} has already been deleted completely", entry.FileType, entry.RpfsFileId);
                     break;
               }
            }
            catch (Exception exception)
            {
               // The callback receives the failing file id before the exception is rethrown.
               _deferredDeleteErrorCallback(exception, entry.RpfsFileId);
               throw;
            }
            finally
            {
               // If the run was canceled or the repository is no longer mounted, the entry stays
               // at the head with its committed state for the next run; otherwise it is dequeued,
               // including after a failure.
               if (!_cancellationToken.IsCancellationRequested && _repository.Status == Replay.Core.Contracts.Repositories.RepositoryStatus.Mounted)
               {
                  _deletionQueue.Dequeue();
                  _deletionQueue.Commit();
               }
            }
            // Cancellation is thrown only after the entry's state and dequeue have been committed.
            _cancellationToken.ThrowIfCancellationRequested();
         }
      }

      private void ProcessingRpfsFile(DeleteQueueEntryV2 entry)
      {
         Logger.Trace("Processing entry with file id {0}, file type is {1} and deletion state is {2}", entry.RpfsFileId, entry.FileType, entry.State);
         // Committing before the work starts means a restart finds ProcessingStarted and runs the
         // processing again.
         _deletionQueue.SetProcessingState(DeleteQueueProcessingState.ProcessingStarted);
         _deletionQueue.Commit();
         // Only index files need processing before deletion; every other type goes straight to
         // DeleteRpfsFile.
         switch (entry.FileType)
         {
            case RpfsFileType.Index:
               ProcessingIndexFile(entry);
               break;
         }
      }

      [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Ok")]
      private void DeleteRpfsFile(DeleteQueueEntryV2 entry)
      {
         _deletionQueue.SetProcessingState(DeleteQueueProcessingState.FileDeletionStarted);
         _deletionQueue.Commit();
         // An id of 0 means there is no file, yet the entry is still marked DeletedCompletely.
         if (entry.RpfsFileId != 0)
         {
            Logger.Trace("Deleting the {0} with ID {1} in repository '{2}'",
                         entry.FileType, entry.RpfsFileId, _repository.Name);
            try
            {
               // A failed delete is logged and swallowed, and the entry is still marked
               // DeletedCompletely below.
               _repository.Volume.RecoveryPointFileSystem.DeleteFile(entry.RpfsFileId);
               Logger.Debug("Delete the {0} with ID {1} in repository '{2}' was complete",
                            entry.FileType, entry.RpfsFileId, _repository.Name);
            }
            catch (Exception e)
            {
               Logger.ErrorException(e, "Failed to delete {0} file with ID '{1}' for repository '{2}'. It will exist forever",
                                     entry.FileType, entry.RpfsFileId, _repository.Name);
            }
         }
         _deletionQueue.SetProcessingState(DeleteQueueProcessingState.DeletedCompletely);
         _deletionQueue.Commit();
      }

      private void ProcessingIndexFile(DeleteQueueEntryV2 indexEntry)
      {
         if (indexEntry.RpfsFileId != 0)
         {
            try
            {
               using (var indexReleasingTokenSource = _cancellationToken.CreateLinkedSource())
               {
                  CleanIndexFileAndRecords(indexEntry, indexReleasingTokenSource.Token);
               }
            }
            catch (AggregateException e)
            {
               Logger.ErrorException(e, "Deletion of index rpfs file '{0}' completely or partially failed on repository '{1}'. Retry will be made during the next clean operation", indexEntry.RpfsFileId, _repository.Name);
               throw;
            }
         }
         else
         {
            Logger.Trace("Index file id is 0. Processing index file was skipped.");
         }
      }

      private void CleanIndexFileAndRecords(DeleteQueueEntryV2 indexEntry, CancellationToken cancellationToken)
      {
         using (var indexReader = _repository.FileVersionIndexManager.OpenIndexForRead(indexEntry.RpfsFileId))
         {
            using (var recordsReleasingTokenSource = cancellationToken.CreateLinkedSource())
            {
               UInt64[] rbuffer = null;
               UInt32 deleteWorkItemsCount = 0;
               UInt64 firstIndexEntryToErase = 0;
               UInt64 indexEntriesToEraseCount = 0;
               var indexEntriesCount = indexReader.CountEntries();
               // Reports the total expected work as entries times 8192 bytes, with nothing done
               // yet.
               _incrementalProgressCallback(0, indexEntriesCount * BytesPerRecord);
               Logger.Debug("There are {0} entries to process in index file {1} for repository '{2}'", indexEntriesCount, indexEntry.RpfsFileId, _repository.Name);
               var allPosition = indexEntry.AdditionalData;
               ulong skipped = 0;
               // The scan resumes after the position stored in the entry's additional data, which
               // is 0 for a fresh entry.
               foreach (var recordId in indexReader.GetIndexRecordsWithZeroes(allPosition + 1))
               {
                  cancellationToken.ThrowIfCancellationRequested();
                  // Counts entries visited since the position was last saved, which is compared
                  // with _deleteInterval below.
                  skipped++;

                  // A fresh buffer is started after each batch is flushed, with its counters
                  // reset.
                  if (rbuffer == null)
                  {
                     rbuffer = new UInt64[1024];
                     deleteWorkItemsCount = 0;
                     indexEntriesToEraseCount = 0;
                  }

                  // Zero ids are empty slots and are not deleted. Once a batch has its first
                  // record, every later position, including zero slots, is counted toward the
                  // erase range. For ids 0,5,0,7 at positions 10 to 13, the first position to
                  // erase is 11, the count is 3, and the buffer holds 5 and 7.
                  if (recordId != 0)
                  {
                     rbuffer[deleteWorkItemsCount] = recordId; //push for erasing next time
                     if (deleteWorkItemsCount == 0)
                        firstIndexEntryToErase = allPosition;
                     ++deleteWorkItemsCount;
                  }
                  if (deleteWorkItemsCount != 0)
                     ++indexEntriesToEraseCount;
                  ++allPosition;
                  if (deleteWorkItemsCount == rbuffer.Length)
                  {
                     // The position is saved only when at least _deleteInterval entries have been
                     // visited since the last save; otherwise the batch is processed without
                     // saving.
                     if (skipped >= _deleteInterval)
                     {
                        _deletionQueue.SetAdditionalData(allPosition);
                        _deletionQueue.Commit();
                        skipped = 0;
                        Logger.Trace("Records with position <= {0} has been deleted. Last deleted record id is {1}", allPosition, recordId);
                     }

                     // clean index at first if there are existing
                     CleanIndexFile(indexEntry.RpfsFileId, firstIndexEntryToErase, indexEntriesToEraseCount);
                     // Records are deleted only after their index range has been erased.
                     DeleteReccords(rbuffer, deleteWorkItemsCount, recordsReleasingTokenSource);
                     rbuffer = null;
                  }
               }

               // clean index at first if there are existing
               if (rbuffer != null && deleteWorkItemsCount != 0)
               {
                  // The final partial batch always saves its position before it is processed.
                  _deletionQueue.SetAdditionalData(allPosition);
                  _deletionQueue.Commit();

                  CleanIndexFile(indexEntry.RpfsFileId, firstIndexEntryToErase, indexEntriesToEraseCount);
                  DeleteReccords(rbuffer, deleteWorkItemsCount, recordsReleasingTokenSource);
               }
            }
         }
      }

      private void CleanIndexFile(UInt64 indexFileId, UInt64 firstIndexEntryToErase, UInt64 indexEntriesToEraseCount)
      {
         using (var indexWriter = _repository.FileVersionIndexManager.OpenIndexForDelete(indexFileId))
         {
            indexWriter.EraseRecords(firstIndexEntryToErase, indexEntriesToEraseCount, _repository.BufferService.GetOrCreateWeakZeroBuffer());
         }
      }

      /// <summary>
      /// Starts an asynchronous delete of the batch and blocks until its continuation has run. On
      /// success, the continuation disposes the result and reports progress of count times 8192
      /// bytes, so a full batch of 1024 reports 8388608 bytes.
      /// </summary>
      private void DeleteReccords(UInt64[] rbuffer, UInt32 deleteWorkItemsCount, CancellationTokenSource cancellationTokenSource)
      {
         //creating a shell buffer around rbuffer
         var buffer = new AdHocBuffer<UInt64>(rbuffer);
         try
         {
            cancellationTokenSource.Token.ThrowIfCancellationRequested();
            Logger.Trace("Starting to delete {0} records", deleteWorkItemsCount);
            var deleteTask = _repository.Volume.StartDeleteRecords(buffer, deleteWorkItemsCount, null);
            var ignoredDeleteTask = deleteTask.ContinueWith(
               (x) =>
               {
                  if (x.Exception != null)
                  {
                     Logger.ErrorException(x.Exception, "Part of the records with total size of '{0}' bytes were not deleted properly. They will remain in repository '{1}' forever. Overall delete process will continue, if there are any other records left", deleteWorkItemsCount * BytesPerRecord, _repository.Name);

                  }
                  else
                  {
                     x.Result.Dispose();
                     _incrementalProgressCallback(deleteWorkItemsCount * BytesPerRecord, 0);
                  }
               }, TaskContinuationOptions.ExecuteSynchronously).IgnoreExceptions();
            try
            {
               // Blocks until the continuation has run, so the batch is finished, or its failure
               // logged, before the wrapper is disposed.
               ignoredDeleteTask.Wait();
            }
            catch (AggregateException e)
            {
               Logger.ErrorException(e, "Part of the records with total size of '{0}' bytes were not deleted properly. They will remain in repository '{1}' forever. Overall delete process will continue, if there are any other records left", deleteWorkItemsCount * BytesPerRecord, _repository.Name);
               throw;
            }
         }
         catch (DedupeVolumeManagerException e)
         {
            // Volume manager errors are logged and swallowed, which drops this batch and lets the
            // scan continue.
            Logger.ErrorException(e, "Part of the records with total size of '{0}' bytes were not deleted properly. They will remain in repository '{1}' forever. Overall delete process will continue, if there are any other records left", deleteWorkItemsCount * BytesPerRecord, _repository.Name);
         }
         catch
         {
            // Any other failure cancels the shared records token source and is then rethrown to
            // the caller.
            cancellationTokenSource.Cancel();
            throw;
         }
         finally
         {
            // The wrapper is disposed on every path, after the wait above.
            buffer.Dispose();
         }
      }
   }
}
