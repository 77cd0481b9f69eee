using System;
using System.Globalization;
using System.Management;

namespace Replay.Common.Implementation.WmiApi
{
    /// <summary>
    /// Reads properties of WMI objects without failing on a missing or empty one.
    /// </summary>
    public static class ManagementBaseObjectExtensions
    {
        /// <summary>The text of the property, or null when it is empty or the class has no such property.</summary>
        public static string ToStringSafe(this ManagementBaseObject managementObject, string propertyName)
        {
            if (managementObject == null)
            {
                return null;
            }

            try
            {
                object value = managementObject[propertyName];
                return value == null ? null : Convert.ToString(value, CultureInfo.InvariantCulture);
            }
            catch (ManagementException)
            {
                return null;
            }
        }
    }
}
