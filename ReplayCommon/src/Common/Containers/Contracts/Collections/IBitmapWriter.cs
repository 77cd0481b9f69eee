using System;

namespace Replay.Common.Containers.Contracts.Collections
{
    /// <summary>
    /// Marks in a bitmap the blocks that byte-level writes touch.
    /// </summary>
    public interface IBitmapWriter : IDisposable
    {
        /// <summary>The bitmap written to.</summary>
        IBitmap Bitmap { get; }

        /// <summary>Sets the bits of every block that the write of length bytes at the byte offset touches.</summary>
        void WriteIopToBitmap(ulong offset, ulong length);
    }
}
