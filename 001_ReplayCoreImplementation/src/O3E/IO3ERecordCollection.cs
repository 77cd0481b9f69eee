using System.Collections.Generic;

namespace Replay.Core.Implementation.O3E
{
    /// <summary>
    /// The records of a data file for the set blocks of a bitmap, read in ranges of consecutive blocks.
    /// </summary>
    public interface IO3ERecordCollection : IEnumerable<BlocksRange>
    {
    }
}
