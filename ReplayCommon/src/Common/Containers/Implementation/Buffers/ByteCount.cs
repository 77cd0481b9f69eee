/*
 * Turns a byte count into short text with a binary unit. It divides by 1024 until the value is
 * below 1024 or the largest unit is reached. The signed and narrower overloads all end in the
 * ulong overload.
 */
using System.Globalization;

namespace Replay.Common.Containers.Implementation.Buffers
{
    /// <summary>
    /// Byte counts for people: 1536 gives "1.5 KB".
    /// </summary>
    public static class ByteCount
    {
        private static readonly string[] Units = { "bytes", "KB", "MB", "GB", "TB", "PB", "EB" };

        public static string Format(ulong bytes)
        {
            if (bytes < 1024)
            {
                return string.Format(CultureInfo.CurrentCulture, "{0} {1}", bytes, Units[0]);
            }

            double value = bytes;
            var unit = 0;
            // The loop stops at EB, so ulong.MaxValue gives about 16 EB; 1536 leaves it after one
            // step with value 1.5 and unit 1, printed as "1.5 KB".
            while (value >= 1024 && unit < Units.Length - 1)
            {
                value /= 1024;
                unit++;
            }

            return string.Format(CultureInfo.CurrentCulture, "{0:0.##} {1}", value, Units[unit]);
        }

        public static string Format(long bytes)
        {
            return bytes < 0 ? "-" + Format((ulong)(-bytes)) : Format((ulong)bytes);
        }

        public static string Format(uint bytes)
        {
            return Format((ulong)bytes);
        }

        public static string Format(int bytes)
        {
            return Format((long)bytes);
        }
    }
}
