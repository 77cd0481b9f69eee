/*
 * Holds the header of an archive: its id, the core that made it with that core's name, host and
 * version, its dates, image count, comments, origin and format version, each serialized under the
 * given wire name.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Core.Contracts.Backup.Locations;
using Replay.Core.Contracts.Agents;

namespace Replay.Core.Contracts.Backup
{
    [DataContract(Name = "backupInfo", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class BackupInfo
    {
        [DataMember(Name = "id")]
        public Guid Id { get; set; }

        [DataMember(Name = "coreId")]
        public Guid CoreId { get; set; }

        [DataMember(Name = "coreDisplayName")]
        public string CoreDisplayName { get; set; }

        [DataMember(Name = "coreHostName")]
        public string CoreHostName { get; set; }

        [DataMember(Name = "coreVersion")]
        public string CoreVersion { get; set; }

        [DataMember(Name = "createDate")]
        public DateTime CreateDate { get; set; }

        [DataMember(Name = "startDate")]
        public DateTime StartDate { get; set; }

        [DataMember(Name = "endDate")]
        public DateTime EndDate { get; set; }

        [DataMember(Name = "imageCount")]
        public int ImageCount { get; set; }

        [DataMember(Name = "comments")]
        public string Comments { get; set; }

        /// <summary>
        /// Origin tells Recent from Legacy archives, and BackupVersion marks the format, One or
        /// V5VmMigrationsSupport.
        /// </summary>
        [DataMember(Name = "origin")]
        public BackupOrigin Origin { get; set; }

        [DataMember(Name = "backupVersion")]
        public BackupVersion BackupVersion { get; set; }
    }
}
