/*
 * Stores a bitmap as two parallel lists holding the start and length of each run of set bits,
 * sorted by start with no two runs overlapping or adjacent. Reads find a run by binary search
 * through FindLastStartAtOrBefore. SetBits rewrites the runs a range covers: it merges them when
 * setting and cuts them when clearing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Replay.Common.Containers.Contracts.Collections;

namespace Replay.Common.Containers.Implementation.Collections
{
    /// <summary>
    /// A bitmap that keeps the runs of set bits only, sorted and never touching each other.
    /// Not thread-safe.
    /// </summary>
    public class SparseBitmap : BitmapBase, ISparseBitmap
    {
        /// <summary>
        /// _starts[i] and _lengths[i] describe the same run; the two lists are always changed
        /// together.
        /// </summary>
        private readonly List<ulong> _starts = new List<ulong>();
        private readonly List<ulong> _lengths = new List<ulong>();

        public SparseBitmap()
            : this(0UL)
        {
        }

        public SparseBitmap(ulong count)
            : this(count, 8192u)
        {
        }

        public SparseBitmap(ulong count, uint blockSize)
            : base(count, blockSize)
        {
        }

        public int ExtentsCount
        {
            get { return _starts.Count; }
        }

        public override ulong CountSetBits()
        {
            ulong result = 0;
            foreach (var length in _lengths)
            {
                result += length;
            }

            return result;
        }

        public override void Clear()
        {
            _starts.Clear();
            _lengths.Clear();
        }

        public override IEnumerable<IndexLengthPair> EnumerateExtents()
        {
            // A copy, so that callers may change the bitmap while they walk it.
            return _starts.Select((start, i) => new IndexLengthPair(start, _lengths[i])).ToList();
        }

        public override bool TryGetExtentForIndex(ulong index, out IndexLengthPair extent)
        {
            var i = FindLastStartAtOrBefore(index);
            // The run found starts at or before index, so the index is inside it only if it also
            // lies before that run's end.
            if (i >= 0 && index < _starts[i] + _lengths[i])
            {
                extent = new IndexLengthPair(_starts[i], _lengths[i]);
                return true;
            }

            extent = null;
            return false;
        }

        protected override bool GetBit(ulong index)
        {
            var i = FindLastStartAtOrBefore(index);
            return i >= 0 && index < _starts[i] + _lengths[i];
        }

        protected override void SetBits(ulong index, ulong length, bool value)
        {
            if (length == 0)
            {
                return;
            }

            var end = index + length;

            // Runs that overlap [index, end), and for setting also those that touch it.
            var first = FindLastStartAtOrBefore(index);
            // The run found is left out when it ends before index. When clearing, it is also left
            // out when it ends exactly at index, since a touching run has no bits to clear but
            // must merge when setting.
            if (first < 0 || _starts[first] + _lengths[first] < index || (!value && _starts[first] + _lengths[first] == index))
            {
                first++;
            }

            var last = first - 1;
            // Takes in each following run that starts before end, and when setting also one that
            // starts exactly at end, so the merged run has no adjacent neighbour.
            while (last + 1 < _starts.Count && (_starts[last + 1] < end || (value && _starts[last + 1] == end)))
            {
                last++;
            }

            if (value)
            {
                var newStart = index;
                var newEnd = end;
                if (last >= first)
                {
                    // For runs at 10 of length 5 and at 20 of length 3, setting 5 bits from 15
                    // takes in both, one ending at 15 and one starting at 20. The result is a
                    // single run at 10 of length 13.
                    newStart = Math.Min(newStart, _starts[first]);
                    newEnd = Math.Max(newEnd, _starts[last] + _lengths[last]);
                    _starts.RemoveRange(first, last - first + 1);
                    _lengths.RemoveRange(first, last - first + 1);
                }

                _starts.Insert(first, newStart);
                _lengths.Insert(first, newEnd - newStart);
                return;
            }

            if (last < first)
            {
                return;
            }

            // Clearing 3 bits from 12 in a run at 10 of length 13 keeps a head at 10 of length 2
            // and a tail at 15 of length 8.
            var headStart = _starts[first];
            var tailEnd = _starts[last] + _lengths[last];
            _starts.RemoveRange(first, last - first + 1);
            _lengths.RemoveRange(first, last - first + 1);
            var insertAt = first;
            if (headStart < index)
            {
                _starts.Insert(insertAt, headStart);
                _lengths.Insert(insertAt, index - headStart);
                insertAt++;
            }

            if (tailEnd > end)
            {
                _starts.Insert(insertAt, end);
                _lengths.Insert(insertAt, tailEnd - end);
            }
        }

        protected override void SetCount(ulong count)
        {
            if (count < Count)
            {
                // Clears the bits from the new count up to the old one, so they are unset if the
                // count grows again.
                SetBits(count, Count - count, false);
            }

            Count = count;
        }

        protected override BitmapBase CreateEmpty(ulong count, uint blockSize)
        {
            return new SparseBitmap(count, blockSize);
        }

        /// <summary>Position of the last run starting at or before index, or -1.</summary>
        private int FindLastStartAtOrBefore(ulong index)
        {
            // For starts 10, 20 and 30, index 25 ends the search with 1, while index 5 leaves it
            // at -1.
            int low = 0, high = _starts.Count - 1, result = -1;
            while (low <= high)
            {
                var middle = low + ((high - low) / 2);
                if (_starts[middle] <= index)
                {
                    result = middle;
                    low = middle + 1;
                }
                else
                {
                    high = middle - 1;
                }
            }

            return result;
        }
    }
}
