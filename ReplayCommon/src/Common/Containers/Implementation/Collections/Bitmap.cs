/*
 * Stores one bit per block, with bit i in word i/64 at position i%64, least significant first.
 * Bits at or past Count stay zero because shrinking clears them before the array is cut, so counts
 * and extents never see stale bits. Runs of set bits are found by scanning the words: all-zero
 * words are skipped and all-one words are taken whole while a run is open.
 */
using System;
using System.Collections.Generic;
using Replay.Common.Containers.Contracts.Collections;

namespace Replay.Common.Containers.Implementation.Collections
{
    /// <summary>
    /// A dense bitmap: one bit per block in an array of 64-bit words. Not thread-safe.
    /// </summary>
    public class Bitmap : BitmapBase
    {
        private ulong[] _words;

        public Bitmap(ulong count)
            : this(count, 8192u)
        {
        }

        /// <summary>
        /// The checked cast throws OverflowException for a negative count instead of wrapping it to
        /// a huge one.
        /// </summary>
        public Bitmap(long count)
            : this(checked((ulong)count), 8192u)
        {
        }

        public Bitmap(ulong count, uint blockSize)
            : base(count, blockSize)
        {
            _words = new ulong[WordsFor(count)];
        }

        public override ulong CountSetBits()
        {
            ulong result = 0;
            foreach (var word in _words)
            {
                var value = word;
                while (value != 0)
                {
                    // Clears the lowest set bit, so the loop runs once per set bit: 0b1011 takes
                    // three passes.
                    value &= value - 1;
                    result++;
                }
            }

            return result;
        }

        public override void Clear()
        {
            Array.Clear(_words, 0, _words.Length);
        }

        public override IEnumerable<IndexLengthPair> EnumerateExtents()
        {
            IndexLengthPair current = null;
            for (ulong w = 0; w < (ulong)_words.LongLength; w++)
            {
                var word = _words[w];
                if (word == 0 && current == null)
                {
                    continue;
                }

                // An all-ones word only extends a run that is already open. With no run open, the
                // word is scanned bit by bit so the run starts at its first bit.
                if (word == ulong.MaxValue && current != null)
                {
                    current.Length += 64;
                    continue;
                }

                for (var bit = 0; bit < 64; bit++)
                {
                    var index = (w * 64) + (ulong)bit;
                    if ((word & (1UL << bit)) != 0)
                    {
                        if (current == null)
                        {
                            current = new IndexLengthPair(index, 0);
                        }

                        current.Length++;
                    }
                    else if (current != null)
                    {
                        // A clear bit ends the open run, which may have started in an earlier
                        // word.
                        yield return current;
                        current = null;
                    }
                }
            }

            if (current != null)
            {
                yield return current;
            }
        }

        protected override bool GetBit(ulong index)
        {
            return (_words[index / 64] & (1UL << (int)(index % 64))) != 0;
        }

        protected override void SetBits(ulong index, ulong length, bool value)
        {
            for (var i = index; i < index + length; i++)
            {
                // Aligned whole words inside the range are written in one store. For index 60 and
                // length 80, bits 60 to 63 are set one by one, word 1 (bits 64 to 127) in one
                // store, then bits 128 to 139 one by one. The i += 63 plus the loop's i++ moves i
                // to the next word.
                if ((i % 64) == 0 && i + 64 <= index + length)
                {
                    _words[i / 64] = value ? ulong.MaxValue : 0;
                    i += 63;
                    continue;
                }

                if (value)
                {
                    _words[i / 64] |= 1UL << (int)(i % 64);
                }
                else
                {
                    _words[i / 64] &= ~(1UL << (int)(i % 64));
                }
            }
        }

        protected override void SetCount(ulong count)
        {
            if (count < Count)
            {
                // Clears the dropped bits before the array shrinks, so the unused tail of the last
                // kept word stays zero.
                SetBits(count, Count - count, false);
            }

            var words = WordsFor(count);
            if (words != (ulong)_words.LongLength)
            {
                var resized = new ulong[words];
                // Keeps the lower words; the words added by growing start at zero.
                Array.Copy(_words, resized, (long)Math.Min(words, (ulong)_words.LongLength));
                _words = resized;
            }

            Count = count;
        }

        protected override BitmapBase CreateEmpty(ulong count, uint blockSize)
        {
            return new Bitmap(count, blockSize);
        }

        private static ulong WordsFor(ulong count)
        {
            return (count + 63) / 64;
        }
    }
}
