using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Common.Contracts.Metadata.Sql;
using Database = Replay.Core.Contracts.RecoveryPoints.Components.Sql.Database;

namespace Replay.Core.Contracts.Sql
{
    /// <summary>
    /// A SQL instance of a recovery point whose databases the agent checks for attachability, with
    /// the credentials to reach it.
    /// </summary>
    [DataContract(Name = "instanceInfo", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class InstanceInfo
    {
        public InstanceInfo()
        {
            Databases = new List<Database>();
        }

        [DataMember(Name = "name")]
        public string Name { get; set; }

        [DataMember(Name = "version")]
        public SqlServerVersion Version { get; set; }

        [DataMember(Name = "versionNumber")]
        public string VersionNumber { get; set; }

        [DataMember(Name = "instanceCredentials")]
        public InstanceCredentials InstanceCredentials { get; set; }

        [DataMember(Name = "databases")]
        public List<Database> Databases { get; set; }
    }
}
