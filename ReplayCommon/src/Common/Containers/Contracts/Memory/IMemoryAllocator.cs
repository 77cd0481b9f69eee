namespace Replay.Common.Containers.Contracts.Memory
{
    /// <summary>
    /// Allocates unmanaged memory for packets and records.
    /// </summary>
    public interface IMemoryAllocator
    {
        /// <summary>A zeroed buffer of count items; disposing it frees the memory.</summary>
        ITypedBuffer<T> AllocateTypedBuffer<T>(uint count) where T : struct;

        /// <summary>A view of byteLength bytes of buffer from byteOffset as items of T; disposing the view leaves the buffer alone.</summary>
        ITypedBuffer<T> TransformBuffer<T>(ITypedBuffer<byte> buffer, uint byteOffset, uint byteLength) where T : struct;
    }
}
