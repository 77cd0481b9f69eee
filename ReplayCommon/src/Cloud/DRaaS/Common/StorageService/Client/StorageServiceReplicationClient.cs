/*
 * Uploads snapshot files to the storage service by way of the base class's Call. A file is made
 * with CreateFile or CreateDifferentialFile, and the service's FileHandleId is wrapped in a
 * WriteFileHandle. For each batch of records, SendKeysAndReturnMissing sends the keys and learns
 * which blocks the service lacks; its outputs, the running byte total and the missing blocks, are
 * what WriteMissingBlocks takes along with the data. CloseFile ends the upload.
 */
using System;
using Cloud.DRaaS.Common.Contracts.ClientIdentification;
using Cloud.DRaaS.Common.Contracts.Nas;
using Cloud.DRaaS.Common.Contracts.Nas.Internals;
using Cloud.DRaaS.Common.StorageService.Common;
using Replay.Common.Containers.Contracts.Collections;
using Replay.Common.Containers.Contracts.Memory;

namespace Cloud.DRaaS.Common.StorageService.Client
{
    /// <summary>
    /// The storage service client of an upload (replication to the cloud): each call is one composed request.
    /// </summary>
    public class StorageServiceReplicationClient : StorageServiceClient, IStorageServiceReplicationClient
    {
        public StorageServiceReplicationClient(RequestResponseStreamComposer composer, IStorageServiceCommunicationClient communicationClient,
            IMemoryAllocator memoryAllocator, ClientId clientId)
            : base(composer, communicationClient, memoryAllocator, clientId)
        {
        }

        public IWriteFileHandle CreateFile(string fileName, ulong size, uint blockSize, IBitmap allocatedBlocks, string encryptionKeyId)
        {
            // A null FileHandleId in the answer becomes an exception in ToHandle rather than a
            // handle.
            return ToHandle(fileName, Call<FileHandleId>("CreateFile", fileName, size, blockSize, SaveBitmap(allocatedBlocks), encryptionKeyId));
        }

        public IWriteFileHandle CreateDifferentialFile(string fileName, ulong size, IBitmap allocatedBlocks, string parentFileName, string encryptionKeyId)
        {
            return ToHandle(fileName, Call<FileHandleId>("CreateDifferentialFile", fileName, size, SaveBitmap(allocatedBlocks), parentFileName, encryptionKeyId));
        }

        public void SendKeysAndReturnMissing(IWriteFileHandle fileHandle, ulong[] recordOffsets, ulong[] recordIds, byte[] keys,
            out ulong totalBytesWritten, out MissingBlockInfo[] missingBlocks)
        {
            // The answer must be a two-element array: the total bytes written so far, then the
            // relative offsets of the keys whose blocks the service lacks.
            var answer = Call<object[]>("SendKeysAndReturnMissing", fileHandle.FileHandleId.Id, recordOffsets, recordIds, keys);
            if (answer == null || answer.Length != 2)
                throw new InvalidOperationException("The storage service answered the keys of file " + fileHandle.FileHandleId.Name + " in an unexpected form");

            // Convert.ToUInt64 accepts whichever boxed numeric type the answer carries.
            totalBytesWritten = Convert.ToUInt64(answer[0], System.Globalization.CultureInfo.InvariantCulture);
            // A null second element means no block is missing, so missingBlocks comes back empty.
            var missingOffsets = (uint[])answer[1] ?? new uint[0];
            missingBlocks = new MissingBlockInfo[missingOffsets.Length];
            for (var i = 0; i < missingOffsets.Length; i++)
            {
                var relativeOffset = missingOffsets[i];
                // Each relative offset indexes the recordOffsets sent. For example, with 3 offsets
                // sent, a missing offset of 1 maps to BlockOffset recordOffsets[1], while 3 or
                // more is refused.
                if (relativeOffset >= recordOffsets.Length)
                    throw new InvalidOperationException("The storage service named a missing block beyond the keys sent");
                missingBlocks[i] = new MissingBlockInfo
                {
                    BlockNumber = new MissingBlockNumber { RelativeOffset = relativeOffset, BlockOffset = recordOffsets[relativeOffset] }
                };
            }
        }

        public void WriteMissingBlocks(IWriteFileHandle fileHandle, ulong totalBytesWritten, MissingBlockInfo[] missingBlocks,
            byte[] rawData, NasUglyRecordMetadata[] recordMetadata)
        {
            // Offsets are listed in the order of missingBlocks, which is the order the service
            // named them in.
            var blockOffsets = new ulong[missingBlocks.Length];
            for (var i = 0; i < missingBlocks.Length; i++)
                blockOffsets[i] = missingBlocks[i].BlockNumber.BlockOffset;

            // These are jagged arrays with one row per record metadata entry; row i holds the
            // three arrays of entry i.
            var sizes = new uint[recordMetadata.Length][];
            var hashes = new ulong[recordMetadata.Length][];
            var checksums = new uint[recordMetadata.Length][];
            for (var i = 0; i < recordMetadata.Length; i++)
            {
                sizes[i] = recordMetadata[i].SourceSizesAndModes;
                hashes[i] = recordMetadata[i].SourceDedupeHashes;
                checksums[i] = recordMetadata[i].SourceIntegrityChecksums;
            }

            // ComposeDataBlock sends rawData's bytes, or only the number of an identical block
            // sent earlier that the deduplicator still holds in its window.
            Call<object>("WriteMissingBlocks", fileHandle.FileHandleId.Id, totalBytesWritten, blockOffsets, sizes, hashes, checksums,
                Composer.ComposeDataBlock(rawData));
        }

        public void CloseFile(IWriteFileHandle fileHandle, bool flush)
        {
            // The service names this operation CloseWriteFile, not CloseFile.
            Call<object>("CloseWriteFile", fileHandle.FileHandleId.Id, flush);
        }

        private static IWriteFileHandle ToHandle(string fileName, FileHandleId fileHandleId)
        {
            if (fileHandleId == null)
                throw new InvalidOperationException("The storage service did not create the file " + fileName);
            return new WriteFileHandle(fileHandleId);
        }
    }
}
