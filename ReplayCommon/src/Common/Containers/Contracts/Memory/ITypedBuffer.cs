using System;

namespace Replay.Common.Containers.Contracts.Memory
{
    /// <summary>
    /// Unmanaged memory that holds <see cref="Count"/> items of T.
    /// </summary>
    public interface ITypedBuffer<T> : IDisposable
    {
        /// <summary>Address of the first item.</summary>
        IntPtr Ptr { get; }

        /// <summary>Size in bytes.</summary>
        uint Size { get; }

        /// <summary>Number of items.</summary>
        uint Count { get; }
    }
}
