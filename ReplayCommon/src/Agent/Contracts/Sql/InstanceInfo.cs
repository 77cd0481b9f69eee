using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Common.Contracts.Metadata.Sql;
using Replay.Common.Contracts.Metadata.Sql.Base;

namespace Replay.Agent.Contracts.Sql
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
            Databases = new List<DatabaseBase>();
        }

        [DataMember(Name = "name")]
        public string Name { get; set; }

        [DataMember(Name = "version")]
        public SqlServerVersion Version { get; set; }

        [DataMember(Name = "versionNumber")]
        public string VersionNumber { get; set; }

        [DataMember(Name = "instanceCredentials")]
        public InstanceCredentials InstanceCredentials { get; set; }

        /// <summary>
        /// The databases to check, as the recovery point's components give them.
        /// </summary>
        [DataMember(Name = "databases")]
        public List<DatabaseBase> Databases { get; set; }
    }
}
