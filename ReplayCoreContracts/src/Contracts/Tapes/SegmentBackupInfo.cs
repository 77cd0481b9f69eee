/*
 * Describes one segment of a backup: its index, whether it is the last one, its path, the core it
 * belongs to and a count of processed images.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Core.Contracts.Backup;
using Replay.Core.Contracts.Backup.Locations;

namespace Replay.Core.Contracts.Tapes
{
    [DataContract(Name = "segmentBackupInfo", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class SegmentBackupInfo
    {
        /// <summary>
        /// SegmentIndex and ProcessedImageCount are unsigned, so neither can be negative, and both
        /// start at zero.
        /// </summary>
        [DataMember(Name = "segmentIndex")]
        public uint SegmentIndex { get; set; }

        [DataMember(Name = "isLast")]
        public bool IsLast { get; set; }

        [DataMember(Name = "path")]
        public string Path { get; set; }

        [DataMember(Name = "coreId")]
        public Guid CoreId { get; set; }

        [DataMember(Name = "processedImageCount")]
        public uint ProcessedImageCount { get; set; }
    }
}
