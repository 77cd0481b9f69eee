using System;
using System.Collections.Generic;

namespace Replay.Common.Implementation.Utilities.CollectionAlgorithms
{
    /// <summary>
    /// Sums of unsigned 64-bit values (sizes and sector counts), which LINQ's Sum does not take.
    /// </summary>
    public static class UInt64EnumerableExtensions
    {
        /// <summary>
        /// The sum of the values; an overflow throws instead of wrapping.
        /// </summary>
        public static ulong Sum(this IEnumerable<ulong> source)
        {
            if (source == null)
            {
                throw new ArgumentNullException("source");
            }

            ulong sum = 0;
            foreach (var value in source)
            {
                sum = checked(sum + value);
            }

            return sum;
        }
    }
}
