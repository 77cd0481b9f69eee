using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Metadata.VolumeGroups
{
    /// <summary>
    /// The database of an Oracle instance with files on a volume, as the machine's metadata states it.
    /// </summary>
    [DataContract(Name = "oracleDatabaseComponent", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class OracleDatabaseComponent
    {
        [DataMember(Name = "databaseId")]
        public string DatabaseId { get; set; }

        [DataMember(Name = "databaseName")]
        public string DatabaseName { get; set; }

        /// <summary>
        /// Whether the database is in backup mode (ALTER DATABASE BEGIN BACKUP) now.
        /// </summary>
        [DataMember(Name = "isInBackupMode")]
        public bool IsInBackupMode { get; set; }
    }
}
