/*
 * Describes one SQL Server database of a restore: its name, whether it is online or a system
 * database, and its files as strings.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Rollback
{
    [DataContract(Name = "sqlDatabase", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class SqlDatabase
    {
        public SqlDatabase()
        {
            // Files starts empty, so callers can add to it without a null check.
            Files = new List<string>();
        }

        [DataMember(Name = "name")]
        public string Name { get; set; }

        [DataMember(Name = "isOnline")]
        public bool IsOnline { get; set; }

        [DataMember(Name = "isSystemDatabase")]
        public bool IsSystemDatabase { get; set; }

        [DataMember(Name = "files")]
        public List<string> Files { get; set; }
    }
}
