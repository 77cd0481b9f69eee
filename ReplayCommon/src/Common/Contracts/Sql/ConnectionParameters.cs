using System;
using System.Runtime.Serialization;
using Replay.Common.Contracts.Metadata;

namespace Replay.Common.Contracts.Sql
{
    /// <summary>
    /// How the agent connects to a SQL Server instance to test the connection.
    /// </summary>
    [DataContract(Name = "connectionParameters", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class ConnectionParameters
    {
        [DataMember(Name = "metadataCredentials")]
        public MetadataCredentials MetadataCredentials { get; set; }

        [DataMember(Name = "initialDatabase")]
        public string InitialDatabase { get; set; }

        [DataMember(Name = "connectionTimeout")]
        public TimeSpan ConnectionTimeout { get; set; }

        [DataMember(Name = "executionTimeout")]
        public TimeSpan ExecutionTimeout { get; set; }

        [DataMember(Name = "sqlDatabaseLockTimeout")]
        public TimeSpan SqlDatabaseLockTimeout { get; set; }

        [DataMember(Name = "useCurrentIdentityForWindowsAuthentication")]
        public bool UseCurrentIdentityForWindowsAuthentication { get; set; }

        [DataMember(Name = "nonPooledConnection")]
        public bool NonPooledConnection { get; set; }
    }
}
