using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.IO;
using System.Threading;
using Replay.Core.Contracts.Backup.Locations;
using Replay.Common.Contracts.Cloud;

namespace Replay.Core.Contracts.Backup
{
    /// <summary>
    /// One volume image in a segment of an archive: the machine, the volume and the epoch of the image,
    /// and where its folder is.
    /// </summary>
    public class BackupItemInfo : BackupEpochItemInfo
    {
        public uint SegmentNumber { get; set; }

        public string Path { get; set; }

        /// <summary>
        /// Whether only a part of the image is in this segment (the image goes on in a later one).
        /// </summary>
        public bool IsIncomplete { get; set; }
    }
}
