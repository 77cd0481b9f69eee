/*
 * Extends the read-only mount with writing and flushing. The same mount object is passed to the
 * base, so reads, block queries and disposal, including releasing the lock, go through the base.
 */
using System.Threading.Tasks;
using Replay.Common.Containers.Contracts.Buffers;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Contracts.RecoveryPoints.ImplementationDependent;

// ReSharper disable CheckNamespace
namespace Replay.Core.Implementation.RecoveryPoints
{
    public class VolumeImageWritableMount : VolumeImageReadOnlyMount, IVolumeImageWritableMount
    {
        /// <summary>
        /// This is the same object the base keeps as its read-only mount; it is held here with its
        /// writable type for the write calls. The base's Dispose disposes it.
        /// </summary>
        private readonly IImplementationDependentWritableMount _writableMount;

        public VolumeImageWritableMount(IVolumeImage volumeImage, IImplementationDependentWritableMount writableMount, IVolumeImageLock volumeImageLock)
            : base(volumeImage, writableMount, volumeImageLock)
        {
            _writableMount = writableMount;
        }

        public Task StartWrite(IBuffer<byte> dataBuffer, ulong byteOffset, uint byteLength)
        {
            return _writableMount.StartWrite(dataBuffer, byteOffset, byteLength);
        }

        public void Flush()
        {
            _writableMount.Flush();
        }
    }
}
