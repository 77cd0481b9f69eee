using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Core.Implementation.Backup.Writer
{
    /// <summary>
    /// How far a segment writer got with an image, passed on to the write of the next segment.
    /// </summary>
    public class WriteStatus
    {
        /// <summary>
        /// True when the image did not fit into the segment and its rest goes into the next one.
        /// </summary>
        public bool Incomplete { get; set; }

        /// <summary>
        /// True when the writer itself asked for a new segment because the current one is full.
        /// </summary>
        public bool AutoSegmentationRequested { get; set; }

        /// <summary>
        /// The block of the image at which the next segment goes on.
        /// </summary>
        public ulong NextBlockOffset { get; set; }

        public ulong WrittenBytes { get; set; }

        /// <summary>
        /// What the writer waits for before the next segment (shown to the user as the job phase),
        /// such as a new medium when the current one is full.
        /// </summary>
        public string WaitReason { get; set; }
    }
}
