/*
 * Turns byte ranges into block ranges and marks them in the wrapped bitmap under one lock, growing
 * the bitmap as SetRange does. After Dispose, any write of nonzero length throws
 * ObjectDisposedException.
 */
using System;
using Replay.Common.Containers.Contracts.Collections;

namespace Replay.Common.Containers.Implementation.Collections
{
    /// <summary>
    /// Marks in a bitmap the blocks of blockSize bytes that byte-level writes touch. Thread-safe.
    /// </summary>
    public class BitmapWriter : IBitmapWriter
    {
        private readonly object _lock = new object();
        private readonly uint _blockSize;
        private bool _disposed;

        public BitmapWriter(IBitmap bitmap, uint blockSize)
        {
            if (bitmap == null)
            {
                throw new ArgumentNullException(nameof(bitmap));
            }

            if (blockSize == 0)
            {
                throw new ArgumentOutOfRangeException(nameof(blockSize));
            }

            Bitmap = bitmap;
            _blockSize = blockSize;
        }

        public IBitmap Bitmap { get; }

        public void WriteIopToBitmap(ulong offset, ulong length)
        {
            // Returns at once, even after Dispose.
            if (length == 0)
            {
                return;
            }

            var firstBlock = offset / _blockSize;
            // Ceiling division takes in any block that is only partly touched. Offset 5000 and
            // length 4000 with 4096-byte blocks give blocks 1 and 2, which cover bytes 4096 to
            // 12287.
            var endBlock = (offset + length + _blockSize - 1) / _blockSize;
            lock (_lock)
            {
                if (_disposed)
                {
                    throw new ObjectDisposedException(GetType().Name);
                }

                Bitmap.SetRange(firstBlock, endBlock - firstBlock, true);
            }
        }

        public void Dispose()
        {
            lock (_lock)
            {
                _disposed = true;
            }
        }
    }
}
