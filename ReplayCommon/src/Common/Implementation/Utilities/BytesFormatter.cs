/*
 * Divides the magnitude by 1024 until it is below 1024 or the largest unit is reached, then prints
 * it with up to two decimals.
 */
using System;
using System.Globalization;

namespace Replay.Common.Implementation.Utilities
{
    /// <summary>
    /// A byte count in readable units: 26214400 gives "25 MB", 1536 gives "1.5 KB".
    /// </summary>
    public static class BytesFormatter
    {
        /// <summary>
        /// The index is how many times the value was divided by 1024.
        /// </summary>
        private static readonly string[] Units = { "B", "KB", "MB", "GB", "TB", "PB", "EB" };

        public static string Format(long bytes)
        {
            return Format(bytes, CultureInfo.CurrentCulture);
        }

        public static string Format(ulong bytes)
        {
            // Very large ulong values lose precision as a double, but only two decimals are shown.
            return Format((double)bytes, CultureInfo.CurrentCulture);
        }

        public static string Format(long bytes, IFormatProvider formatProvider)
        {
            return Format((double)bytes, formatProvider);
        }

        private static string Format(double bytes, IFormatProvider formatProvider)
        {
            // The sign is taken off and written back at the end, so the loop works on the
            // magnitude.
            var negative = bytes < 0;
            var value = Math.Abs(bytes);
            var unit = 0;
            // For example, 1536 becomes 1.5 with unit 1, giving "1.5 KB". Values of an EB or more
            // stay in EB.
            while (value >= 1024 && unit < Units.Length - 1)
            {
                value /= 1024;
                unit++;
            }
            // "0.##" drops trailing zeros, and the decimal separator comes from formatProvider.
            return string.Format(formatProvider, "{0}{1:0.##} {2}", negative ? "-" : string.Empty, value, Units[unit]);
        }
    }
}
