using System.Collections.Generic;
using System.IO;

namespace Replay.Common.Containers.Contracts.Collections
{
    /// <summary>
    /// A bitmap of blocks: one bit per block of <see cref="BlockSize"/> bytes, <see cref="Count"/> bits in all.
    /// </summary>
    public interface IBitmap
    {
        /// <summary>Number of bits (blocks) the bitmap covers.</summary>
        ulong Count { get; }

        /// <summary>Size in bytes of the block that one bit stands for.</summary>
        uint BlockSize { get; }

        /// <summary>Number of bits set.</summary>
        ulong OccupiedBits { get; }

        /// <summary>Number of bits set (same as <see cref="OccupiedBits"/>).</summary>
        ulong Ones { get; }

        /// <summary>Number of bits set (same as <see cref="OccupiedBits"/>).</summary>
        ulong CountSetBits();

        bool IsEmpty();

        /// <summary>Value of the bit at index; throws <see cref="System.IndexOutOfRangeException"/> past <see cref="Count"/>.</summary>
        bool GetAt(ulong index);

        /// <summary>Sets the bit at index; throws <see cref="System.IndexOutOfRangeException"/> past <see cref="Count"/>.</summary>
        void SetAt(ulong index, bool value);

        /// <summary>Sets or clears length bits from index; grows the bitmap when the range ends past <see cref="Count"/>.</summary>
        void SetRange(ulong index, ulong length, bool value);

        /// <summary>Grows (or shrinks) the bitmap so that lastIndex is its last bit.</summary>
        void Resize(ulong lastIndex);

        /// <summary>Clears every bit.</summary>
        void Clear();

        /// <summary>Index of the first bit set, or null when none is.</summary>
        ulong? GetFirstSetBit();

        /// <summary>Sets every bit that is set in other (bitwise or); grows to other's count when needed.</summary>
        void Merge(IBitmap other);

        /// <summary>Sets every bit below count that is set in other; the bitmap is made at least count bits long.</summary>
        void Merge(IBitmap other, ulong count);

        /// <summary>Runs of set bits in ascending order.</summary>
        IEnumerable<IndexLengthPair> EnumerateExtents();

        /// <summary>Runs of set bits in ascending order, none longer than maxExtentLength (0: no limit).</summary>
        IEnumerable<IndexLengthPair> EnumerateExtents(ulong maxExtentLength);

        /// <summary>Runs of set bits in ascending order, none longer than maxExtentLength (0: no limit).</summary>
        IList<IndexLengthPair> GetExtents(long maxExtentLength = 0);

        /// <summary>Finds the run of set bits that holds index.</summary>
        bool TryGetExtentForIndex(ulong index, out IndexLengthPair extent);

        /// <summary>A bitmap of the same bytes in blocks of toUnit bytes; a block is set when any byte of it was set.</summary>
        IBitmap TranslateUnits(ulong fromUnit, ulong toUnit);

        /// <summary>Writes the bitmap to the stream.</summary>
        void Save(Stream stream);

        /// <summary>Replaces the content with a bitmap written by <see cref="Save"/>.</summary>
        void Load(Stream stream);
    }
}
