namespace Replay.Core.Contracts.RecoveryPoints
{
    using System;
    using System.Threading.Tasks;
    using Replay.Common.Containers.Contracts.Buffers;

    /// <summary>
    /// Reads and writes the writable version of a volume image.
    /// </summary>
    public interface IVolumeImageWritableMount : IVolumeImageReadOnlyMount
    {
        Task StartWrite(IBuffer<byte> dataBuffer, ulong byteOffset, uint byteLength);

        void Flush();
    }
}
