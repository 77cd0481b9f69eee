/*
 * Starts an asynchronous write of fixed-size records in the native dedupe engine and turns the
 * engine's completion into a Task. StartWriteRecords checks the buffer sizes, takes an operation
 * slot, pins the data, record-id and result-code buffers and passes their raw pointers to the
 * engine. The engine's callback unpins the buffers and calls OperationCompletionCallback, which
 * gives the slot back and completes the task. The task gets either the result or an exception that
 * lists each failed record. When the native call throws, the catch blocks hand the pins and the
 * result to ReleaseFailedOperation instead of waiting for a callback.
 */
namespace Replay.Core.Implementation.DedupeVolumeManager
{
    using System;
    using System.Diagnostics.CodeAnalysis;
    using System.Threading.Tasks;
    using Replay.Common.Containers.Contracts.Buffers;
    using Replay.Core.Contracts.DedupeVolumeManager;
    using DedupeVolumeManagerException = Replay.Core.Contracts.DedupeVolumeManager.DedupeVolumeManagerException;
    using NativeDedupeVolumeManagerException = Replay.Core.NativeWrapper.DedupeVolumeManager.DedupeVolumeManagerException;

    /// <summary>
    /// The write of records and the completion of every asynchronous record operation.
    /// </summary>
    public sealed partial class DedupeVolume
    {
        [SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope", Justification = "The result is handed to the task")]
        private unsafe Task<IWriteRecordsResult> StartWriteRecords(
            IBuffer<byte> dataBuffer,
            IBuffer<ulong> recordIds,
            Modes modes,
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

            // Example: recordSize 8192 and recordCount 4 need 32768 bytes, so a data buffer of
            // 16384 bytes is rejected here.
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

            // The engine takes at most 1024 records in one write.
            if (recordCount > 1024)
            {
                throw new ArgumentOutOfRangeException(
                    "recordCount",
                    recordCount,
                    DedupeVolumeManagerLocalization.SpecifiedRecordCountIsLargerThanMaximumAllowedNumberOfRecordsPerOperation);
            }

            // Passing state here makes it the task's AsyncState, the same object the result
            // carries.
            var taskSource = new TaskCompletionSource<IWriteRecordsResult>(state);

            // The slot taken here is what Unmount waits on; on success it is given back in
            // OperationCompletionCallback, after the engine calls back.
            AcquireOperationLock();

            WriteRecordsResult result = null;
            IBuffer data = null, records = null, resultCodes = null;

            try
            {
                if (!_volume.Mounted)
                {
                    throw new DedupeVolumeOfflineException(_volume.Descriptor.VolumeId);
                }

                // The result allocates ResultCodes with recordCount + 1 entries: the engine writes
                // the operation flags into the first entry and each record's code into the rest,
                // which is why the last two pointers passed below are the first entry and the one
                // after it.
                result = new WriteRecordsResult(dataBuffer, recordIds, recordSize, recordCount, state, freeBuffersOnDispose);

                data = dataBuffer.Pin();
                records = recordIds.Pin();
                // Pinning keeps the three buffers from moving while the engine holds raw pointers
                // into them.
                resultCodes = result.ResultCodes.Pin();

                // The engine fills the record ids of the written records and completes through the
                // callback, where the pins are released before the task is completed (or in a catch
                // below when the call fails).
                _volume.WriteRecords(
                    (byte*)data.Ptr.ToPointer(),
                    (ulong*)records.Ptr.ToPointer(),
                    (uint)modes,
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
                            OperationCompletionCallback<IWriteRecordsResult, WriteRecordsResult>(taskSource, result, false);
                        }
                    },
                    null, // Native operation data
                    (ulong*)resultCodes.Ptr.ToPointer(),
                    (ulong*)((byte*)resultCodes.Ptr.ToPointer() + sizeof(ulong)));

                // The task is returned at once and completes only when the engine calls back.
                return taskSource.Task;
            }
            catch (NativeDedupeVolumeManagerException ex)
            {
                // The native call failed, so its completion callback never runs to release these.
                ReleaseFailedOperation(result, data, records, resultCodes);

                // The native exception is rewrapped with its result code and this volume's id.
                throw new DedupeVolumeManagerException(
                    ex.Result,
                    DedupeVolumeManagerLocalization.ErrorWritingRecordsToVolume,
                    Descriptor.VolumeId);
            }
            catch
            {
                ReleaseFailedOperation(result, data, records, resultCodes);
                // Any other failure, including the offline check above, also releases the pins and
                // the result, then rethrows unchanged.
                throw;
            }
        }

        /// <summary>
        /// Completes the task of an operation: the operation slot is returned, and the task gets
        /// the result when the engine reported success (or when silent is set), else a
        /// DedupeVolumeOperationException that describes the operation and holds each failed
        /// record with its code, after the result was disposed.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "A failing description must not lose the operation's error")]
        private void OperationCompletionCallback<TInterface, TResult>(TaskCompletionSource<TInterface> taskSource, TResult result, bool silent)
            where TResult : VolumeOperationResult, TInterface
        {
            try
            {
                // Giving the slot back in try, with completion in finally, means the task is still
                // completed even if ReleaseOperationLock throws.
                ReleaseOperationLock();
            }
            finally
            {
                var code = result.Result;
                // With silent set, a failed operation still completes with the result, leaving the
                // codes for the caller to read; StartWriteRecords passes false.
                if (code == ResultCodes.OK || silent)
                {
                    taskSource.TrySetResult(result);
                }
                else
                {
                    string description;
                    try
                    {
                        // A failing Describe is only logged, so the operation's own error code
                        // still reaches the task.
                        description = result.Describe();
                    }
                    catch (Exception ex)
                    {
                        _logger.WarnException(ex, "Unable to describe the failed operation");
                        description = DedupeVolumeManagerLocalization.ExceptionGettingOperationDescription;
                    }

                    var exception = new DedupeVolumeOperationException(
                        code,
                        DedupeVolumeManagerLocalization.OperationWithResultTypeFailedOnVolume,
                        description,
                        (ulong)code,
                        Descriptor.VolumeId);
                    // Example: RecordCount 3 with codes [flags, OK, E, OK] after StartingOffset;
                    // at index 1 the code at offset + 2 is E, so the id at RecordIds offset + 1 is
                    // stored with E.
                    for (var index = 0u; index < result.RecordCount; index++)
                    {
                        var recordCode = (ResultCodes)result.ResultCodes.Block[result.ResultCodes.StartingOffset + 1 + index];
                        if (recordCode != ResultCodes.OK)
                        {
                            exception.FailedRecordResultCodes[result.RecordIds.Block[result.RecordIds.StartingOffset + index]] = recordCode;
                        }
                    }

                    // The failed record codes have been copied into the exception, so the result
                    // and its buffers are disposed here; the task carries only the exception.
                    result.Dispose();
                    taskSource.TrySetException(exception);
                }
            }
        }
    }
}
