/*
 * Mounts a cloud snapshot file for reading. The constructor fetches the cumulative allocation
 * bitmap, merging in the writable file's own bitmap when opened writable, works out the block
 * size, opens the file and starts a keep-alive on its handle. Each read fetches a byte array
 * through the client on a pool thread and copies it into the caller's buffer. Dispose stops the
 * keep-alive, closes the file and disposes the client even when closing throws.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Cloud.DRaaS.Common.StorageService.Client;
using Replay.Common.Containers.Contracts.Buffers;
using Replay.Common.Containers.Contracts.Collections;
using Replay.Core.Contracts.CloudStorage.ImplementationDependent;
using Replay.Core.Contracts.RecoveryPoints.ImplementationDependent;
using Replay.Core.Implementation.CloudStorage;
using Replay.Core.Implementation.RecoveryPoints.ImplementationDependent.O3E;

namespace Replay.Core.Implementation.RecoveryPoints.ImplementationDependent.CloudStorage
{
    /// <summary>
    /// Reads a snapshot file of the cloud storage service (with its parents under the blocks it does not hold). The
    /// file stays open, kept alive every minute, until the mount is disposed.
    /// </summary>
    internal class CloudBasedReadOnlyMount : CloudBasedMountBase, IImplementationDependentReadOnlyMount, ICloudBasedMount
    {
        /// <summary>
        /// Used when the bitmap reports a block size of 0.
        /// </summary>
        private const uint DefaultBlockSize = 8192;
        /// <summary>
        /// Upper length of one chunk: 1024 * 1024 = 1 MiB, passed to the chunker together with the
        /// block size.
        /// </summary>
        private const uint ChunkSize = 1024 * 1024;

        private readonly IStorageServiceClient _client;
        private readonly IRemoteFileHandle _fileHandle;
        private readonly IBitmap _allocatedBlocks;
        private readonly uint _blockSize;
        /// <summary>
        /// Makes a second Dispose a no-op.
        /// </summary>
        private bool _disposed;

        public CloudBasedReadOnlyMount(string snapshotFileName, string encryptionSecretKeyId, string encryptionKeyPassphrase,
            IStorageServiceClientFactory storageServiceClientFactory)
            : this(snapshotFileName, encryptionSecretKeyId, encryptionKeyPassphrase, storageServiceClientFactory, false)
        {
        }

        protected CloudBasedReadOnlyMount(string snapshotFileName, string encryptionSecretKeyId, string encryptionKeyPassphrase,
            IStorageServiceClientFactory storageServiceClientFactory, bool writable)
        {
            SnapshotFileName = snapshotFileName;
            IsWritable = writable;
            _client = storageServiceClientFactory.Create();
            // If any step up to opening the file throws, the client is disposed and the exception
            // rethrown; the keep-alive is started only after every step succeeded.
            try
            {
                _allocatedBlocks = _client.GetFileCumulativeBitmap(snapshotFileName);
                if (writable)
                {
                    var writableFileName = _client.GetWritableFileName(snapshotFileName);
                    // The writable file's bitmap is merged only when that file exists, so blocks
                    // written earlier count as allocated along with the snapshot chain's blocks.
                    if (_client.FileExist(writableFileName))
                        _allocatedBlocks.Merge(_client.GetFileIndividualBitmap(writableFileName));
                }
                // For example, a bitmap block size of 0 gives 8192, and 4096 stays 4096.
                _blockSize = _allocatedBlocks.BlockSize == 0 ? DefaultBlockSize : _allocatedBlocks.BlockSize;
                _fileHandle = _client.OpenFile(snapshotFileName, encryptionSecretKeyId, encryptionKeyPassphrase, writable);
            }
            catch (Exception)
            {
                _client.Dispose();
                throw;
            }
            StartKeepAliveTask(_client, _fileHandle);
        }

        public string SnapshotFileName { get; private set; }

        public bool IsWritable { get; private set; }

        public ulong MaxBlockOffset
        {
            get { return _allocatedBlocks.Count; }
        }

        protected IStorageServiceClient Client
        {
            get { return _client; }
        }

        protected IRemoteFileHandle FileHandle
        {
            get { return _fileHandle; }
        }

        public IEnumerable<Tuple<ulong, uint>> ChunkIop(ulong byteOffset, uint byteLength)
        {
            return IopChunker.ChunkIop(byteOffset, byteLength, ChunkSize, _blockSize);
        }

        public IBitmap GetAllocatedBlocks()
        {
            return _allocatedBlocks;
        }

        public Task StartRead(IBuffer<byte> dataBuffer, ulong byteOffset, uint byteLength)
        {
            if (dataBuffer == null)
                throw new ArgumentNullException("dataBuffer");
            // Checked before the task starts, so a buffer that is too short throws to the caller
            // synchronously.
            if (byteLength > dataBuffer.Length)
            {
                throw new ArgumentOutOfRangeException("byteLength", byteLength, string.Format(CultureInfo.InvariantCulture,
                    "The buffer holds {0} bytes only", dataBuffer.Length));
            }

            return Task.Factory.StartNew(() =>
            {
                var data = _client.Read(_fileHandle, byteOffset, byteLength);
                // A short or long reply faults the task instead of leaving part of the buffer
                // stale or overrunning it.
                if (data.Length != byteLength)
                {
                    throw new InvalidOperationException(string.Format(CultureInfo.InvariantCulture,
                        "Read {0} bytes at offset {1} of the cloud snapshot file '{2}' instead of {3}", data.Length, byteOffset, SnapshotFileName, byteLength));
                }
                // Copies into the buffer's backing array starting at the buffer's own offset, not
                // at index 0.
                Array.Copy(data, 0, dataBuffer.Block, dataBuffer.StartingOffset, data.Length);
            });
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // The finalizer path (disposing false) does nothing; all the cleanup acts on managed
            // objects.
            if (disposing && !_disposed)
            {
                _disposed = true;
                StopKeepAliveTask();
                try
                {
                    // The finally ensures the client is disposed even when closing the remote file
                    // throws.
                    _client.CloseFile(_fileHandle);
                }
                finally
                {
                    _client.Dispose();
                }
            }
        }
    }
}
