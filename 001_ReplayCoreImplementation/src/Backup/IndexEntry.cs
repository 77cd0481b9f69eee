using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Runtime.InteropServices;

namespace Replay.Core.Implementation.Backup
{
    /// <summary>
    /// One entry of an archive index file: where the record of a block lives in the data files.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class IndexEntry
    {
        /// <summary>
        /// The hash of the block, by which equal blocks are stored once.
        /// </summary>
        public ulong Key { get; set; }

        public DataFileLocation FileLocation { get; set; }
    }
}
