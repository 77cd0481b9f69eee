using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Metadata.Sql.Base
{
    /// <summary>
    /// What a SQL database of an agent's metadata and one found on a volume image share: its state,
    /// its files and its availability group membership.
    /// </summary>
    [KnownType(typeof(Database))]
    [DataContract(Name = "databaseBase", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class DatabaseBase
    {
        public DatabaseBase()
        {
            FileGroups = new List<FileGroup>();
            LogFiles = new List<LogFile>();
            FullTextCatalogs = new List<string>();
            Roles = new List<string>();
        }

        [DataMember(Name = "id", Order = 1)]
        public int Id { get; set; }

        [DataMember(Name = "name", Order = 2)]
        public string Name { get; set; }

        [DataMember(Name = "isOnline", Order = 3)]
        public bool IsOnline { get; set; }

        [DataMember(Name = "isDeleted", Order = 4)]
        public bool IsDeleted { get; set; }

        /// <summary>
        /// Whether the server could open the database; an online database that it could not open is corrupted.
        /// </summary>
        [DataMember(Name = "isAccessible", Order = 5)]
        public bool IsAccessible { get; set; }

        [DataMember(Name = "isSystemDatabase", Order = 6)]
        public bool IsSystemDatabase { get; set; }

        [DataMember(Name = "fileGroups", Order = 7)]
        public List<FileGroup> FileGroups { get; set; }

        [DataMember(Name = "logFiles", Order = 8)]
        public List<LogFile> LogFiles { get; set; }

        /// <summary>
        /// The root paths of the database's full-text catalogs.
        /// </summary>
        [DataMember(Name = "fullTextCatalogs", Order = 9)]
        public List<string> FullTextCatalogs { get; set; }

        [DataMember(Name = "roles", Order = 10)]
        public List<string> Roles { get; set; }

        [DataMember(Name = "availabilityGroupName", Order = 11)]
        public string AvailabilityGroupName { get; set; }

        [DataMember(Name = "availabilityReplicaRole", Order = 12)]
        public string AvailabilityReplicaRole { get; set; }

        [DataMember(Name = "isAvailabilitySynchronizationError", Order = 13)]
        public bool IsAvailabilitySynchronizationError { get; set; }
    }
}
