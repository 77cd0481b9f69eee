namespace Replay.Common.Implementation.Utilities
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;

    /// <summary>
    /// Checks of configured values; a value out of bounds gives an ArgumentOutOfRangeException that names the setting.
    /// </summary>
    public static class RangeValidator
    {
        /// <summary>
        /// Throws unless minimum &lt;= value &lt;= maximum.
        /// </summary>
        public static void CheckInRange<T>(this T value, T minimum, T maximum, string name)
            where T : IComparable<T>
        {
            if (value.CompareTo(minimum) < 0 || value.CompareTo(maximum) > 0)
            {
                throw new ArgumentOutOfRangeException(name, value, string.Format(CultureInfo.InvariantCulture,
                    "{0} must be between {1} and {2}; {3} is not.", name, minimum, maximum, value));
            }
        }

        /// <summary>
        /// Throws unless the value is one of the allowed values.
        /// </summary>
        public static void CheckElementOfSet<T>(T value, IEnumerable<T> allowedValues, string name)
        {
            var allowed = allowedValues.ToList();
            if (!allowed.Contains(value))
            {
                throw new ArgumentOutOfRangeException(name, value, string.Format(CultureInfo.InvariantCulture,
                    "{0} must be one of {1}; {2} is not.", name, string.Join(", ", allowed), value));
            }
        }
    }
}
