using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Replay.Common.Containers.Implementation.Buffers
{
    /// <summary>
    /// Keeps written blocks of alignment bytes in memory and sends them to the file in runs of consecutive
    /// blocks, through the callbacks. The cache is flushed when it holds blockCount blocks or
    /// blockAllocationSize bytes. Not thread-safe: callers serialize access.
    /// </summary>
    public sealed class SparseWriteBuffer : ISparseWriteBuffer
    {
        private readonly uint _alignment;
        private readonly uint _maxBlocks;
        private readonly uint _capacity;
        private readonly Func<ulong, uint, IntPtr, uint> _readCallback;
        private readonly Action<ulong, uint, IntPtr> _writeCallback;
        private readonly Action _flushCallback;
        private readonly SortedDictionary<ulong, byte[]> _blocks = new SortedDictionary<ulong, byte[]>();
        private bool _disposed;

        /// <param name="alignment">Size of a block; offsets and lengths are multiples of it.</param>
        /// <param name="blockCount">Most blocks kept before they are written out.</param>
        /// <param name="capacity">Least number of bytes sent to the file in one write when flushing (the runs are cut to it where they are longer).</param>
        /// <param name="blockAllocationSize">Most bytes kept before they are written out.</param>
        /// <param name="readCallback">Reads from the file: offset, length, target; returns the bytes read.</param>
        /// <param name="writeCallback">Writes to the file: offset, length, source.</param>
        /// <param name="flushCallback">Flushes the file.</param>
        public SparseWriteBuffer(uint alignment, uint blockCount, uint capacity, uint blockAllocationSize,
            Func<ulong, uint, IntPtr, uint> readCallback, Action<ulong, uint, IntPtr> writeCallback, Action flushCallback)
        {
            if (alignment == 0)
            {
                throw new ArgumentOutOfRangeException(nameof(alignment));
            }

            _alignment = alignment;
            _capacity = Math.Max(capacity, alignment);
            _maxBlocks = Math.Max(1u, Math.Min(blockCount == 0 ? 1u : blockCount, Math.Max(1u, blockAllocationSize / alignment)));
            _readCallback = readCallback ?? throw new ArgumentNullException(nameof(readCallback));
            _writeCallback = writeCallback ?? throw new ArgumentNullException(nameof(writeCallback));
            _flushCallback = flushCallback ?? throw new ArgumentNullException(nameof(flushCallback));
        }

        public void Write(ulong offset, uint length, IntPtr data)
        {
            CheckAligned(offset, length);
            for (uint done = 0; done < length; done += _alignment)
            {
                var index = (offset + done) / _alignment;
                byte[] block;
                if (!_blocks.TryGetValue(index, out block))
                {
                    if (_blocks.Count >= _maxBlocks)
                    {
                        WriteOut();
                    }

                    block = new byte[_alignment];
                    _blocks[index] = block;
                }

                Marshal.Copy(IntPtr.Add(data, (int)done), block, 0, (int)_alignment);
            }
        }

        public void Read(ulong offset, uint length, IntPtr data)
        {
            CheckAligned(offset, length);

            // Runs of blocks that are not cached are read from the file in one call each.
            ulong? runStart = null;
            uint runLength = 0;
            for (uint done = 0; done < length; done += _alignment)
            {
                var index = (offset + done) / _alignment;
                byte[] block;
                if (_blocks.TryGetValue(index, out block))
                {
                    if (runStart.HasValue)
                    {
                        ReadFromFile(runStart.Value, runLength, offset, data);
                        runStart = null;
                        runLength = 0;
                    }

                    Marshal.Copy(block, 0, IntPtr.Add(data, (int)done), (int)_alignment);
                }
                else
                {
                    if (!runStart.HasValue)
                    {
                        runStart = offset + done;
                    }

                    runLength += _alignment;
                }
            }

            if (runStart.HasValue)
            {
                ReadFromFile(runStart.Value, runLength, offset, data);
            }
        }

        public void Flush()
        {
            WriteOut();
            _flushCallback();
        }

        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            if (_blocks.Count != 0)
            {
                Flush();
            }
        }

        private void ReadFromFile(ulong fileOffset, uint length, ulong requestOffset, IntPtr data)
        {
            var target = IntPtr.Add(data, (int)(fileOffset - requestOffset));
            var read = _readCallback(fileOffset, length, target);
            if (read < length)
            {
                // Past the end of the file the content is zeros.
                BufferExtensions.ZeroMemory(IntPtr.Add(target, (int)read), length - read);
            }
        }

        private void WriteOut()
        {
            if (_blocks.Count == 0)
            {
                return;
            }

            var maxRunBlocks = Math.Max(_capacity / _alignment, 1u) * Math.Max(1u, Math.Min(64u, _maxBlocks));
            var run = new List<KeyValuePair<ulong, byte[]>>();
            foreach (var entry in _blocks)
            {
                if (run.Count != 0 && (entry.Key != run[run.Count - 1].Key + 1 || run.Count >= maxRunBlocks))
                {
                    WriteRun(run);
                    run.Clear();
                }

                run.Add(entry);
            }

            WriteRun(run);
            _blocks.Clear();
        }

        private void WriteRun(List<KeyValuePair<ulong, byte[]>> run)
        {
            if (run.Count == 0)
            {
                return;
            }

            var length = (uint)run.Count * _alignment;
            var memory = Marshal.AllocHGlobal((IntPtr)length);
            try
            {
                for (var i = 0; i < run.Count; i++)
                {
                    Marshal.Copy(run[i].Value, 0, IntPtr.Add(memory, (int)(i * _alignment)), (int)_alignment);
                }

                _writeCallback(run[0].Key * _alignment, length, memory);
            }
            finally
            {
                Marshal.FreeHGlobal(memory);
            }
        }

        private void CheckAligned(ulong offset, uint length)
        {
            if (_disposed)
            {
                throw new ObjectDisposedException(GetType().Name);
            }

            if (offset % _alignment != 0 || length % _alignment != 0)
            {
                throw new ArgumentException(string.Format(System.Globalization.CultureInfo.InvariantCulture,
                    "Offset {0} and length {1} must be multiples of {2}", offset, length, _alignment));
            }
        }
    }
}
