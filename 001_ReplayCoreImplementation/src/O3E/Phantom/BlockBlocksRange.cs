using System.Diagnostics.CodeAnalysis;

namespace Replay.Core.Implementation.O3E.Phantom
{
    /// <summary>
    /// A run of blocks read from a data file: the bytes (Buffer) read at byte Offset.
    /// </summary>
    public class BlockBlocksRange : BlocksRange
    {
        [SuppressMessage("Microsoft.Performance", "CA1819:PropertiesShouldNotReturnArrays", Justification = "Just an array of bytes!")]
        public byte[] Buffer
        {
            get { return DataBytes; }
            set { DataBytes = value; }
        }

        public ulong Offset
        {
            get { return DataOffset; }
            set { DataOffset = value; }
        }
    }
}
