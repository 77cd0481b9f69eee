/*
 * An open Exchange database as the service reports it: the Guid that later calls take, a display
 * name, and the paths of the database file, logs and system files. Each path is paired with the
 * volume it lies on.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Common.Contracts.Metadata.Storage;

namespace Replay.Core.Contracts.MailboxRestore
{
    [DataContract(Name = "mrDatabase", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class MrDatabase
    {
        [DataMember(Name = "id")]
        public Guid Id { get; set; }

        [DataMember(Name = "displayName")]
        public string DisplayName { get; set; }

        /// <summary>
        /// Kept beside DatabaseFilePath, so the path the database was opened from need not equal
        /// its original path.
        /// </summary>
        [DataMember(Name = "originalDatabaseFilePath")]
        public string OriginalDatabaseFilePath { get; set; }

        [DataMember(Name = "databaseFilePath")]
        public string DatabaseFilePath { get; set; }

        [DataMember(Name = "databaseFileVolume")]
        public VolumeName DatabaseFileVolume { get; set; }

        [DataMember(Name = "logsPath")]
        public string LogsPath { get; set; }

        [DataMember(Name = "logsVolume")]
        public VolumeName LogsVolume { get; set; }

        [DataMember(Name = "systemPath")]
        public string SystemPath { get; set; }

        [DataMember(Name = "systemVolume")]
        public VolumeName SystemVolume { get; set; }
    }
}
