namespace Replay.Common.Implementation.Appliance.Virtual
{
    using System;

    /// <summary>
    /// The disks of a virtual appliance on Hyper-V, as Windows inside the machine sees them.
    /// </summary>
    public static class HyperVVirtualApplianceDiskProvider
    {
        private const int CommonIdentifierLength = 12;

        /// <summary>
        /// The part of a virtual disk's identifier that the disk's unique id in the machine ends with: the last group of
        /// its hex digits (no braces or dashes).
        /// </summary>
        public static string TrimToCommonDiskIdentifier(string diskIdentifier)
        {
            if (string.IsNullOrEmpty(diskIdentifier))
            {
                return string.Empty;
            }

            var digits = diskIdentifier.Replace("{", string.Empty).Replace("}", string.Empty).Replace("-", string.Empty).Trim();
            return digits.Length <= CommonIdentifierLength ? digits : digits.Substring(digits.Length - CommonIdentifierLength);
        }
    }
}
