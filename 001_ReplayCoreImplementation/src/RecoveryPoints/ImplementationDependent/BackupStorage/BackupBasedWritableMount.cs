using System.Threading.Tasks;
using Replay.Common.Containers.Contracts.Buffers;
using Replay.Core.Contracts.RecoveryPoints.ImplementationDependent;

namespace Replay.Core.Implementation.RecoveryPoints.ImplementationDependent.BackupStorage
{
    /// <summary>
    /// Writable mount of an archived volume snapshot: reads as the read-only mount, writes go to
    /// the snapshot's temporary data through the same reader-writer.
    /// </summary>
    public sealed class BackupBasedWritableMount : BackupBasedReadOnlyMount, IImplementationDependentWritableMount
    {
        public BackupBasedWritableMount(IBackupVolumeSnapshotReaderWriter readerWriter)
            : base(readerWriter)
        {
        }

        public Task StartWrite(IBuffer<byte> dataBuffer, ulong byteOffset, uint byteLength)
        {
            return Task.Factory.StartNew(() => ReaderWriter.Write(dataBuffer, byteOffset, byteLength));
        }

        public void Flush()
        {
            ReaderWriter.Flush();
        }
    }
}
