/*
 * Defines a snapshot writer that writes a byte buffer at a given byte offset and length and
 * exposes Flush. Unlike the snapshot reader, it is not disposable.
 */
namespace Replay.Core.Implementation.RecoveryPoints.ImplementationDependent.BackupStorage
{
    using System.Diagnostics.CodeAnalysis;
    using Common.Containers.Contracts.Buffers;

    public interface IBackupVolumeSnapshotWriter
    {
        [SuppressMessage("Microsoft.Naming", "CA1720:IdentifiersShouldNotContainTypeNames", MessageId = "byte", Justification = "I like this names")]
        void Write(IBuffer<byte> dataBuffer, ulong byteOffset, uint byteLength);

        void Flush();
    }
}
