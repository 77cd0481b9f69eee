using System;
using System.Globalization;
using System.Threading.Tasks;
using Replay.Common.Containers.Contracts.Buffers;
using Replay.Core.Contracts.RecoveryPoints.ImplementationDependent;
using Replay.Core.Implementation.CloudStorage;

namespace Replay.Core.Implementation.RecoveryPoints.ImplementationDependent.CloudStorage
{
    /// <summary>
    /// A snapshot file of the cloud storage service with its writable file over it: reads see the writes made before;
    /// when the mount takes writes, they go to the writable file (made by the service when missing).
    /// </summary>
    internal sealed class CloudBasedWritableMount : CloudBasedReadOnlyMount, IImplementationDependentWritableMount
    {
        public CloudBasedWritableMount(string snapshotFileName, IStorageServiceClientFactory storageServiceClientFactory,
            string encryptionSecretKeyId, string encryptionKeyPassphrase, bool allowWrites)
            : base(snapshotFileName, encryptionSecretKeyId, encryptionKeyPassphrase, storageServiceClientFactory, true)
        {
            AllowWrites = allowWrites;
        }

        /// <summary>
        /// False for a mount that only reads the earlier writes (a read-only mount that includes previous writes).
        /// </summary>
        public bool AllowWrites { get; private set; }

        public Task StartWrite(IBuffer<byte> dataBuffer, ulong byteOffset, uint byteLength)
        {
            if (dataBuffer == null)
                throw new ArgumentNullException("dataBuffer");
            if (!AllowWrites)
            {
                throw new InvalidOperationException(string.Format(CultureInfo.InvariantCulture,
                    "The mount of the cloud snapshot file '{0}' is read-only", SnapshotFileName));
            }
            if (byteLength > dataBuffer.Length)
                throw new ArgumentOutOfRangeException("byteLength");

            var data = new byte[byteLength];
            Array.Copy(dataBuffer.Block, dataBuffer.StartingOffset, data, 0, byteLength);
            return Task.Factory.StartNew(() =>
            {
                Client.Write(FileHandle, byteOffset, data);
                var blockSize = GetAllocatedBlocks().BlockSize == 0 ? 8192u : GetAllocatedBlocks().BlockSize;
                var firstBlock = byteOffset / blockSize;
                var lastBlock = (byteOffset + byteLength + blockSize - 1) / blockSize;
                lock (GetAllocatedBlocks())
                {
                    if (lastBlock > GetAllocatedBlocks().Count)
                        GetAllocatedBlocks().Resize(lastBlock - 1);
                    GetAllocatedBlocks().SetRange(firstBlock, lastBlock - firstBlock, true);
                }
            });
        }

        public void Flush()
        {
            if (AllowWrites)
                Client.Flush(FileHandle);
        }
    }
}
