/*
 * Wraps the asynchronous Start* operations of IDedupeVolume in blocking calls, each with an
 * IBuffer overload and a plain-array overload. Each wrapper waits on the started operation's
 * Result, disposes that result, and returns nothing. All calls go through DoBlockingDvmCall, which
 * catches the AggregateException raised by waiting. It then rethrows a recognised inner exception
 * as a new exception of the same type, so callers can catch specific exceptions rather than an
 * aggregate.
 */
using System;
using Replay.Common.Containers.Contracts.Buffers;
using Replay.Core.Contracts.DedupeVolumeManager;

namespace Replay.Core.Implementation.DedupeVolumeManager
{
    public static class DedupeVolumeExtensions
    {
        /// <summary>
        /// Returns only after the read has completed, because reading Result waits for it. The
        /// disposed result is never returned, so the only outcome a caller sees is whatever the
        /// operation wrote into dataBuffer, or an exception.
        /// </summary>
        public static void ReadRecords(this IDedupeVolume volume, IBuffer<byte> dataBuffer, IBuffer<ulong> recordIds, uint recordSize, uint recordCount, ICryptographicKey key)
        {
            DoBlockingDvmCall(() => volume.StartReadRecords(dataBuffer, recordIds, recordSize, recordCount, key, null).Result.Dispose());
        }

        public static void ReadRecords(this IDedupeVolume volume, byte[] dataBuffer, ulong[] recordIds, uint recordSize, uint recordCount, ICryptographicKey key)
        {
            DoBlockingDvmCall(() => volume.StartReadRecords(dataBuffer, recordIds, recordSize, recordCount, key, null).Result.Dispose());
        }

        /// <summary>
        /// Passes modes, recordSize, recordCount and key through unchanged; the write has finished
        /// when this returns.
        /// </summary>
        public static void WriteRecords(this IDedupeVolume volume, IBuffer<byte> dataBuffer, IBuffer<ulong> recordIds, Modes modes, uint recordSize, uint recordCount, ICryptographicKey key)
        {
            DoBlockingDvmCall(() => volume.StartWriteRecords(dataBuffer, recordIds, modes, recordSize, recordCount, key, null).Result.Dispose());
        }

        public static void WriteRecords(this IDedupeVolume volume, byte[] dataBuffer, ulong[] recordIds, Modes modes, uint recordSize, uint recordCount, ICryptographicKey key)
        {
            DoBlockingDvmCall(() => volume.StartWriteRecords(dataBuffer, recordIds, modes, recordSize, recordCount, key, null).Result.Dispose());
        }

        /// <summary>
        /// Takes no data buffer or key, only the ids and how many of them to delete.
        /// </summary>
        public static void DeleteRecords(this IDedupeVolume volume, IBuffer<ulong> recordIds, uint recordCount)
        {
            DoBlockingDvmCall(() => volume.StartDeleteRecords(recordIds, recordCount, null).Result.Dispose());
        }

        public static void DeleteRecords(this IDedupeVolume volume, ulong[] recordIds, uint recordCount)
        {
            DoBlockingDvmCall(() => volume.StartDeleteRecords(recordIds, recordCount, null).Result.Dispose());
        }

        /// <summary>
        /// Unlike ReadRecords, this takes a metadataBuffer and no cryptographic key.
        /// </summary>
        public static void ReadRawRecords(this IDedupeVolume volume, IBuffer<byte> dataBuffer, IBuffer<ulong> recordIds, IBuffer<RecordMetadata> metadataBuffer, uint recordSize, uint recordCount)
        {
            DoBlockingDvmCall(() => volume.StartReadRawRecords(dataBuffer, recordIds, metadataBuffer, recordSize, recordCount, null).Result.Dispose());
        }

        public static void ReadRawRecords(this IDedupeVolume volume, byte[] dataBuffer, ulong[] recordIds, RecordMetadata[] metadataBuffer, uint recordSize, uint recordCount)
        {
            DoBlockingDvmCall(() => volume.StartReadRawRecords(dataBuffer, recordIds, metadataBuffer, recordSize, recordCount, null).Result.Dispose());
        }

        /// <summary>
        /// Has no recordSize parameter, unlike WriteRecords and ReadRawRecords.
        /// </summary>
        public static void WriteRawRecords(this IDedupeVolume volume, IBuffer<byte> dataBuffer, IBuffer<ulong> recordIds, IBuffer<RecordMetadata> metadataBuffer, uint recordCount)
        {
            DoBlockingDvmCall(() => volume.StartWriteRawRecords(dataBuffer, recordIds, metadataBuffer, recordCount, null).Result.Dispose());
        }

        public static void WriteRawRecords(this IDedupeVolume volume, byte[] dataBuffer, ulong[] recordIds, RecordMetadata[] metadataBuffer, uint recordCount)
        {
            DoBlockingDvmCall(() => volume.StartWriteRawRecords(dataBuffer, recordIds, metadataBuffer, recordCount, null).Result.Dispose());
        }

        public static void ReadKeys(this IDedupeVolume volume, IBuffer<ulong> recordIds, IBuffer<byte> keys, uint recordCount)
        {
            DoBlockingDvmCall(() => volume.StartReadKeys(recordIds, keys, recordCount, null).Result.Dispose());
        }

        public static void ReadKeys(this IDedupeVolume volume, ulong[] recordIds, byte[] keys, uint recordCount)
        {
            DoBlockingDvmCall(() => volume.StartReadKeys(recordIds, keys, recordCount, null).Result.Dispose());
        }

        /// <summary>
        /// Only an IBuffer form exists here; the parameter named keys is typed as a buffer of
        /// RecordRawMetadata.
        /// </summary>
        public static void ReadMetadata(this IDedupeVolume volume, IBuffer<ulong> recordIds, IBuffer<RecordRawMetadata> keys, uint recordCount)
        {
            DoBlockingDvmCall(() => volume.StartReadMetadata(recordIds, keys, recordCount, null).Result.Dispose());
        }

        /// <summary>
        /// Like the other wrappers, this blocks until the match operation completes and keeps
        /// nothing of the result it disposes.
        /// </summary>
        public static void MatchKeys(this IDedupeVolume volume, IBuffer<byte> keys, IBuffer<ulong> recordIds, uint recordCount)
        {
            DoBlockingDvmCall(() => volume.StartMatchKeys(keys, recordIds, recordCount, null).Result.Dispose());
        }

        public static void MatchKeys(this IDedupeVolume volume, byte[] keys, ulong[] recordIds, uint recordCount)
        {
            DoBlockingDvmCall(() => volume.StartMatchKeys(keys, recordIds, recordCount, null).Result.Dispose());
        }

        public static void IncrementRefs(this IDedupeVolume volume, IBuffer<ulong> recordIds, IBuffer<byte> keys, uint recordCount, bool silent)
        {
            DoBlockingDvmCall(() => volume.StartIncrementRefs(recordIds, keys, recordCount, null, silent).Result.Dispose());
        }

        public static void IncrementRefs(this IDedupeVolume volume, ulong[] recordIds, byte[] keys, uint recordCount, bool silent)
        {
            // A null keys array picks the StartIncrementRefs overload that takes no keys, so the
            // same result as the three-argument array overload below. The IBuffer overload above
            // has no such check and always passes keys through.
            if (keys == null)
            {
                DoBlockingDvmCall(() => volume.StartIncrementRefs(recordIds, recordCount, null, silent).Result.Dispose());
            }
            else
            {
                DoBlockingDvmCall(() => volume.StartIncrementRefs(recordIds, keys, recordCount, null, silent).Result.Dispose());
            }
        }

        /// <summary>
        /// Keyless IBuffer variant; silent is forwarded as given.
        /// </summary>
        public static void IncrementRefs(this IDedupeVolume volume, IBuffer<ulong> recordIds,  uint recordCount, bool silent)
        {
            DoBlockingDvmCall(() => volume.StartIncrementRefs(recordIds,  recordCount, null, silent).Result.Dispose());
        }

        public static void IncrementRefs(this IDedupeVolume volume, ulong[] recordIds, uint recordCount, bool silent)
        {
           DoBlockingDvmCall(() => volume.StartIncrementRefs(recordIds, recordCount, null, silent).Result.Dispose());
        }

        /// <summary>
        /// Exceptions other than AggregateException are not caught and propagate unchanged.
        /// </summary>
        internal static void DoBlockingDvmCall(Action action)
        {
            try
            {
                action();
            }
            catch (AggregateException e)
            {
                // Flatten unwraps nested AggregateExceptions so that each inner exception is
                // tested individually. Throwing from the Handle predicate escapes Handle at once.
                // As a result, the first recognised inner exception in flattened order is the one
                // rethrown, and any later inner exceptions are dropped.
                e.Flatten().Handle(innerException =>
                {
                    var dataIntegrityViolationException = innerException as DedupeVolumeManagerException;
                    var volumeIntegrityViolationException = innerException as DedupeVolumeOperationException;
                    var fileSystemIntegrityViolationException = innerException as RecoveryPointFileSystemOperationException;
                    var volumeOfflineException = innerException as DedupeVolumeOfflineException;

                    // The checks run in this order. If an exception matches more than one of these
                    // types, for example through inheritance, the earlier check decides which type
                    // is rethrown.
                    if (volumeIntegrityViolationException != null)
                    {
                        // The new exception is built from the caught one, giving the caller a
                        // top-level exception of the same type instead of an aggregate.
                        throw new DedupeVolumeOperationException(volumeIntegrityViolationException);
                    }
                    if (fileSystemIntegrityViolationException != null)
                    {
                        throw new RecoveryPointFileSystemOperationException(fileSystemIntegrityViolationException);
                    }
                    if (dataIntegrityViolationException != null)
                    {
                        throw new DedupeVolumeManagerException(dataIntegrityViolationException);
                    }
                    if (volumeOfflineException != null)
                    {
                        throw new DedupeVolumeOfflineException(volumeOfflineException);
                    }
                    // Returning false leaves the exception unhandled. Handle then throws a new
                    // AggregateException holding every such exception, so unrecognised failures
                    // still reach the caller, but still wrapped.
                    return false;
                });
            }
        }
    }
}
