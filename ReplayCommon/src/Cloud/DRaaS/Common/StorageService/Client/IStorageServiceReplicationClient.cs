using System;
using Cloud.DRaaS.Common.Contracts.Nas;
using Cloud.DRaaS.Common.Contracts.Nas.Internals;
using Replay.Common.Containers.Contracts.Collections;

namespace Cloud.DRaaS.Common.StorageService.Client
{
    /// <summary>
    /// Uploads the snapshot file of a volume image to the cloud storage service: the file is created (on its parent
    /// for an incremental image), the dedupe keys of its records are sent and the service answers which it does not
    /// hold, the data of those is written, and the file is closed.
    /// </summary>
    public interface IStorageServiceReplicationClient : IDisposable
    {
        IWriteFileHandle CreateFile(string fileName, ulong size, uint blockSize, IBitmap allocatedBlocks, string encryptionKeyId);

        IWriteFileHandle CreateDifferentialFile(string fileName, ulong size, IBitmap allocatedBlocks, string parentFileName, string encryptionKeyId);

        /// <summary>
        /// Sends the keys (48 bytes each: MD5 then SHA-256) of the records at the block offsets; the records whose key
        /// the service knows are written at once, the others come back as missing. The bytes written so far are
        /// returned, to be handed on to <see cref="WriteMissingBlocks"/>.
        /// </summary>
        void SendKeysAndReturnMissing(IWriteFileHandle fileHandle, ulong[] recordOffsets, ulong[] recordIds, byte[] keys,
            out ulong totalBytesWritten, out MissingBlockInfo[] missingBlocks);

        void WriteMissingBlocks(IWriteFileHandle fileHandle, ulong totalBytesWritten, MissingBlockInfo[] missingBlocks,
            byte[] rawData, NasUglyRecordMetadata[] recordMetadata);

        /// <summary>
        /// Closes the file; with flush, what was written is kept as the finished file.
        /// </summary>
        void CloseFile(IWriteFileHandle fileHandle, bool flush);
    }
}
