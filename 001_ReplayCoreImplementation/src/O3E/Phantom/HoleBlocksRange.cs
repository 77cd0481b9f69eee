namespace Replay.Core.Implementation.O3E.Phantom
{
    /// <summary>
    /// A run of Size bytes at byte Offset that holds no data (not set in the bitmap); it carries no blocks, so a
    /// consumer that counts or checks blocks passes over it.
    /// </summary>
    public class HoleBlocksRange : BlocksRange
    {
        public HoleBlocksRange()
        {
            DataBytes = new byte[0];
        }

        public ulong Offset
        {
            get { return DataOffset; }
            set { DataOffset = value; }
        }

        public uint Size { get; set; }
    }
}
