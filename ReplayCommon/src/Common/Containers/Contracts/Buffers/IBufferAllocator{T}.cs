namespace Replay.Common.Containers.Contracts.Buffers
{
    /// <summary>
    /// Gives buffers of items; disposing a buffer gives it back. Socket connection handlers take
    /// their request and response buffers from one.
    /// </summary>
    public interface IBufferAllocator<T>
    {
        /// <summary>A buffer of at least <paramref name="length"/> items; its Length is exactly that.</summary>
        IBuffer<T> AllocateBuffer(int length);

        /// <summary>
        /// The items of the largest buffer that the allocator keeps ready (a request larger than that is refused
        /// by the handlers that use it).
        /// </summary>
        uint BufferSize { get; }
    }
}
