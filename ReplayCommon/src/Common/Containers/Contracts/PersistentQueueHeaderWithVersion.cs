using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Runtime.InteropServices;

namespace Replay.Common.Containers.Contracts
{
    /// <summary>
    /// The header of a persistent queue from the second version on: the byte positions of the first
    /// item and of the end of the last one, and the version of the item layout.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct PersistentQueueHeaderWithVersion
    {
        /// <summary>
        /// A header of an empty queue of the given version.
        /// </summary>
        public PersistentQueueHeaderWithVersion(Version version)
        {
            Head = Marshal.SizeOf(typeof(PersistentQueueHeaderWithVersion));
            Tail = Head;
            Major = version.Major;
            Minor = version.Minor;
        }

        public int Head;

        public int Tail;

        public int Major;

        public int Minor;

        public Version Version
        {
            get { return new Version(Major, Minor); }
        }
    }
}
