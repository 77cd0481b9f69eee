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
    /// One volume image in an archive: the machine, the volume and the epoch of the image.
    /// </summary>
    public class BackupItemInfo
    {
        public uint SegmentNumber { get; set; }

        public Guid CoreId { get; set; }

        public Guid AgentId { get; set; }

        /// <summary>
        /// The id the volume driver gives the volume.
        /// </summary>
        public Guid TevoGuid { get; set; }

        public uint EpochNumber { get; set; }

        public string Path { get; set; }
    }
}
