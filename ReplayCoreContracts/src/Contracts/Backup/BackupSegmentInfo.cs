using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Core.Contracts.Backup.Locations;
using Replay.Core.Contracts.Agents;

namespace Replay.Core.Contracts.Backup
{
    [DataContract(Name = "backupSegmentInfo", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class BackupSegmentInfo
    {
        [DataMember(Name = "id")]
        public int Id { get; set; }

        /// <summary>
        /// Whether the segment's data files went to Amazon Glacier (they must be retrieved before an import).
        /// </summary>
        [DataMember(Name = "isGlacier")]
        public bool IsGlacier { get; set; }

        /// <summary>
        /// The id of the segment's data file kept apart from the segment (in Glacier), if any.
        /// </summary>
        [DataMember(Name = "dataFileId")]
        public string DataFileId { get; set; }
    }
}
