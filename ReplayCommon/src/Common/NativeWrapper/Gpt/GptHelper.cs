using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Common.NativeWrapper.Gpt
{
    /// <summary>
    /// Sizes on GUID partition table disks.
    /// </summary>
    public static class GptHelper
    {
        private const ulong MegaByte = 1024UL * 1024;

        /// <summary>
        /// The disks below this size get the small reserved partition of older Windows.
        /// </summary>
        private const ulong SmallDiskCapacity = 16UL * 1024 * MegaByte;

        /// <summary>
        /// The size of the Microsoft reserved partition for a disk: 16 MB for newer Windows; for
        /// Windows 10 and older, 32 MB on disks under 16 GB and 128 MB on larger ones.
        /// </summary>
        public static ulong GetMsrPartitionSize(ulong diskCapacity, bool isWindows10OrOlder)
        {
            if (!isWindows10OrOlder)
            {
                return 16 * MegaByte;
            }

            return diskCapacity < SmallDiskCapacity ? 32 * MegaByte : 128 * MegaByte;
        }
    }
}
