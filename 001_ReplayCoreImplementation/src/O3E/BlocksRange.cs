/*
 * Plain mutable data holder for a run of blocks (start block, block count, block size) together
 * with a data offset and a byte array; it has no logic and checks nothing about how these values
 * relate.
 */
using System.Diagnostics.CodeAnalysis;

namespace Replay.Core.Implementation.O3E
{
    public class BlocksRange
    {
        public ulong BlockOffset
        {
            get;
            set;
        }

        public uint BlocksCount
        {
            get;
            set;
        }

        public ulong DataOffset
        {
            get;
            set;
        }

        public uint BlockSize
        {
            get;
            set;
        }

        [SuppressMessage("Microsoft.Performance", "CA1819:PropertiesShouldNotReturnArrays", Justification = "Just an array of bytes!")]
        public byte[] DataBytes
        {
            get;
            set;
        }
    }
}
