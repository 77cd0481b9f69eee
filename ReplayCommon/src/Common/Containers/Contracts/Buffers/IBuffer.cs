namespace Replay.Common.Containers.Contracts.Buffers
{
    using System;

    /// <summary>
    /// A block of unmanaged (or pinned) memory.
    /// </summary>
    public interface IBuffer : IDisposable
    {
        /// <summary>
        /// Gets the address of the first byte.
        /// </summary>
        IntPtr Ptr { get; }

        /// <summary>
        /// Gets the size of the block in bytes.
        /// </summary>
        uint Size { get; }
    }
}
