using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using Replay.Common.Contracts.Metadata.Storage;

namespace Replay.Common.Contracts.Metadata.Sql
{
    [DataContract(Name = "database", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class Database : Base.DatabaseBase
    {
        public Database()
        {
            FileGroups = new List<FileGroup>();
            LogFiles = new List<LogFile>();
        }

        /// <summary>
        /// Whether the server could open the database; an online database that it could not open is corrupted.
        /// </summary>
        [DataMember(Name = "isAccessible")]
        public bool IsAccessible { get; set; }

        [DataMember(Name = "fileGroups")]
        public List<FileGroup> FileGroups { get; set; }

        [DataMember(Name = "logFiles")]
        public List<LogFile> LogFiles { get; set; }
    }
}
