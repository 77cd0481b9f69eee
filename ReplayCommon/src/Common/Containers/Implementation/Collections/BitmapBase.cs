/*
 * Gives every bitmap bounds-checked single-bit access, range writes that grow the bitmap, merging,
 * splitting of runs, conversion to another unit size and a binary save and load. All of these rest
 * on four primitives a subclass supplies (read a bit, write a run, change the count, make an empty
 * twin) plus its enumeration of runs of set bits. Several queries stop early while walking
 * EnumerateExtents, so they assume runs come in ascending index order, as Bitmap yields them. Load
 * must read exactly what Save wrote: version, count, block size, number of runs, then each run's
 * index and length.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Replay.Common.Containers.Contracts.Collections;

namespace Replay.Common.Containers.Implementation.Collections
{
    /// <summary>
    /// What <see cref="Bitmap"/> and <see cref="SparseBitmap"/> share: merging, extents, unit translation and
    /// the stream format (count, block size, then the runs of set bits).
    /// </summary>
    public abstract class BitmapBase : IBitmap
    {
        private const int FormatVersion = 1;

        protected BitmapBase(ulong count, uint blockSize)
        {
            Count = count;
            BlockSize = blockSize;
        }

        public ulong Count { get; protected set; }

        public uint BlockSize { get; protected set; }

        public ulong OccupiedBits
        {
            get { return CountSetBits(); }
        }

        public ulong Ones
        {
            get { return CountSetBits(); }
        }

        public abstract ulong CountSetBits();

        public bool IsEmpty()
        {
            return CountSetBits() == 0;
        }

        public bool GetAt(ulong index)
        {
            // Unlike SetRange, single-bit access never grows the bitmap; an index at or past Count
            // throws.
            if (index >= Count)
            {
                throw new IndexOutOfRangeException(string.Format(System.Globalization.CultureInfo.InvariantCulture,
                    "Index {0} is out of the bitmap of {1} bits", index, Count));
            }

            return GetBit(index);
        }

        public void SetAt(ulong index, bool value)
        {
            if (index >= Count)
            {
                throw new IndexOutOfRangeException(string.Format(System.Globalization.CultureInfo.InvariantCulture,
                    "Index {0} is out of the bitmap of {1} bits", index, Count));
            }

            SetBits(index, 1, value);
        }

        /// <summary>
        /// Sets the bits of a range (marks them).
        /// </summary>
        public void SetRange(ulong index, ulong length)
        {
            SetRange(index, length, true);
        }

        public void SetRange(ulong index, ulong length, bool value)
        {
            if (length == 0)
            {
                return;
            }

            // Writes past the end grow the bitmap first, even when the bits are being cleared, so
            // SetRange(120, 10) on 100 bits leaves Count at 130.
            if (index + length > Count)
            {
                SetCount(index + length);
            }

            SetBits(index, length, value);
        }

        public void Resize(ulong lastIndex)
        {
            // Takes the last valid index, not a count: Resize(99) gives 100 bits. A smaller value
            // drops the bits above it and clears them.
            SetCount(lastIndex + 1);
        }

        public abstract void Clear();

        public ulong? GetFirstSetBit()
        {
            // Relies on extents arriving in ascending order, so the first one holds the lowest set
            // bit. Returns null when no bit is set.
            var first = EnumerateExtents().FirstOrDefault();
            return first == null ? (ulong?)null : first.Index;
        }

        public void Merge(IBitmap other)
        {
            if (other == null)
            {
                throw new ArgumentNullException(nameof(other));
            }

            // Grows this bitmap to the larger of the two counts so that no bit of other is lost.
            Merge(other, Math.Max(Count, other.Count));
        }

        public void Merge(IBitmap other, ulong count)
        {
            if (other == null)
            {
                throw new ArgumentNullException(nameof(other));
            }

            if (count > Count)
            {
                SetCount(count);
            }

            foreach (var extent in other.EnumerateExtents().ToList())
            {
                if (extent.Index >= count)
                {
                    break;
                }

                // A count below Count doesn't shrink this bitmap; it only caps which bits of other
                // are copied. With count 100, an extent (90, 20) sets bits 90 to 99, and the
                // following extents are skipped by the break above.
                var length = Math.Min(extent.Length, count - extent.Index);
                SetBits(extent.Index, length, true);
            }
        }

        public abstract IEnumerable<IndexLengthPair> EnumerateExtents();

        public IEnumerable<IndexLengthPair> EnumerateExtents(ulong maxExtentLength)
        {
            foreach (var extent in EnumerateExtents())
            {
                // A limit of 0 means no splitting. With limit 10, the run (10, 25) comes out as
                // (10, 10), (20, 10), (30, 5).
                if (maxExtentLength == 0 || extent.Length <= maxExtentLength)
                {
                    yield return extent;
                    continue;
                }

                var index = extent.Index;
                var left = extent.Length;
                while (left != 0)
                {
                    var part = Math.Min(left, maxExtentLength);
                    yield return new IndexLengthPair(index, part);
                    index += part;
                    left -= part;
                }
            }
        }

        public IList<IndexLengthPair> GetExtents(long maxExtentLength = 0)
        {
            if (maxExtentLength < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(maxExtentLength));
            }

            return EnumerateExtents((ulong)maxExtentLength).ToList();
        }

        public virtual bool TryGetExtentForIndex(ulong index, out IndexLengthPair extent)
        {
            foreach (var candidate in EnumerateExtents())
            {
                // Stops at the first run that starts past index, relying on ascending order. The
                // extent returned is the whole run that contains index, not just that one bit.
                if (candidate.Index > index)
                {
                    break;
                }

                if (index < candidate.Index + candidate.Length)
                {
                    extent = candidate;
                    return true;
                }
            }

            extent = null;
            return false;
        }

        public IBitmap TranslateUnits(ulong fromUnit, ulong toUnit)
        {
            if (fromUnit == 0 || toUnit == 0)
            {
                throw new ArgumentOutOfRangeException(fromUnit == 0 ? nameof(fromUnit) : nameof(toUnit));
            }

            // Bits are turned into byte ranges and back, rounding outward so that any partly
            // covered target unit is set. From 4096 to 512: 10 bits cover 40960 bytes, giving 80
            // bits, and run (2, 1), bytes 8192 to 12288, sets bits 16 to 23. From 512 to 4096: run
            // (3, 2), bytes 1536 to 2560, sets bit 0.
            var totalBytes = Count * fromUnit;
            // The new count is rounded up, and the block size is toUnit clamped to fit a uint.
            var result = CreateEmpty((totalBytes + toUnit - 1) / toUnit, (uint)Math.Min(toUnit, uint.MaxValue));
            foreach (var extent in EnumerateExtents())
            {
                var firstByte = extent.Index * fromUnit;
                var endByte = (extent.Index + extent.Length) * fromUnit;
                var first = firstByte / toUnit;
                var end = (endByte + toUnit - 1) / toUnit;
                result.SetBits(first, end - first, true);
            }

            return result;
        }

        public void Save(Stream stream)
        {
            if (stream == null)
            {
                throw new ArgumentNullException(nameof(stream));
            }

            var extents = EnumerateExtents().ToList();
            // The writer is flushed but not disposed, since disposing a BinaryWriter closes the
            // caller's stream.
            var writer = new BinaryWriter(stream);
            writer.Write(FormatVersion);
            writer.Write(Count);
            writer.Write(BlockSize);
            writer.Write(extents.Count);
            foreach (var extent in extents)
            {
                writer.Write(extent.Index);
                writer.Write(extent.Length);
            }

            writer.Flush();
        }

        public void Load(Stream stream)
        {
            if (stream == null)
            {
                throw new ArgumentNullException(nameof(stream));
            }

            var reader = new BinaryReader(stream);
            var version = reader.ReadInt32();
            if (version != FormatVersion)
            {
                throw new InvalidDataException(string.Format(System.Globalization.CultureInfo.InvariantCulture,
                    "Unknown bitmap format version {0}", version));
            }

            var count = reader.ReadUInt64();
            var blockSize = reader.ReadUInt32();
            var extentsCount = reader.ReadInt32();
            // Clears first so that no bit from before the load survives, then sizes the bitmap to
            // the stored count.
            Clear();
            SetCount(count);
            BlockSize = blockSize;
            for (var i = 0; i < extentsCount; i++)
            {
                var index = reader.ReadUInt64();
                var length = reader.ReadUInt64();
                // Each run is checked against the stored count before it is set, so SetBits never
                // writes past Count.
                if (index + length > count)
                {
                    throw new InvalidDataException("Bitmap extent lies past the end of the bitmap");
                }

                SetBits(index, length, true);
            }
        }

        public override string ToString()
        {
            // For example, "Bitmap: 3 of 100 bits set".
            return string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0}: {1} of {2} bits set", GetType().Name, CountSetBits(), Count);
        }

        /// <summary>Value of a bit below <see cref="Count"/>.</summary>
        protected abstract bool GetBit(ulong index);

        /// <summary>Sets or clears length bits from index, all below <see cref="Count"/>.</summary>
        protected abstract void SetBits(ulong index, ulong length, bool value);

        /// <summary>Changes the number of bits; bits dropped by shrinking are cleared.</summary>
        protected abstract void SetCount(ulong count);

        /// <summary>An empty bitmap of the same kind.</summary>
        protected abstract BitmapBase CreateEmpty(ulong count, uint blockSize);
    }
}
