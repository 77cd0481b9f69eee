namespace Replay.Common.Containers.Contracts.Buffers
{
    using System;
    using System.Diagnostics.CodeAnalysis;

    /// <summary>
    /// A managed array of items, possibly a part of a larger pooled array.
    /// </summary>
    [SuppressMessage("Microsoft.Naming", "CA1711:IdentifiersShouldNotHaveIncorrectSuffix", Justification = "It is a buffer")]
    public interface IBuffer<T> : IDisposable
    {
        /// <summary>
        /// Gets the array behind the buffer.
        /// </summary>
        T[] Block { get; }

        /// <summary>
        /// Gets the number of items in the buffer.
        /// </summary>
        uint Length { get; }

        /// <summary>
        /// Gets the index in <see cref="Block"/> of the first item of the buffer.
        /// </summary>
        uint StartingOffset { get; }

        /// <summary>
        /// Pins the array and returns its unmanaged view; disposing the view unpins it (and disposes this buffer when
        /// <paramref name="ownsBuffer"/> is set).
        /// </summary>
        IBuffer Pin(bool ownsBuffer = true);

        /// <summary>
        /// Zeroes every item of the buffer.
        /// </summary>
        void Clear();
    }
}
