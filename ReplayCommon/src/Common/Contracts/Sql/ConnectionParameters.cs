/*
 * Its five settings other than MetadataCredentials match, by name, the parameters of
 * ISqlInteractionHelperFactory.Create; MetadataCredentials travels alongside them.
 */
using System;
using System.Runtime.Serialization;
using Replay.Common.Contracts.Metadata;

namespace Replay.Common.Contracts.Sql
{
    /// <summary>
    /// How an agent connects to its SQL Server instances: timeouts, pooling and the credentials.
    /// </summary>
    [DataContract(Name = "connectionParameters", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class ConnectionParameters
    {
        /// <summary>
        /// TimeSpan members left unset read as TimeSpan.Zero.
        /// </summary>
        [DataMember(Name = "connectionTimeout")]
        public TimeSpan ConnectionTimeout { get; set; }

        [DataMember(Name = "executionTimeout")]
        public TimeSpan ExecutionTimeout { get; set; }

        [DataMember(Name = "sqlDatabaseLockTimeout")]
        public TimeSpan SqlDatabaseLockTimeout { get; set; }

        /// <summary>
        /// Maps to the Create parameter that, with Windows authentication, logs on as the account
        /// the Core runs under.
        /// </summary>
        [DataMember(Name = "useCurrentIdentityForWindowsAuthentication")]
        public bool UseCurrentIdentityForWindowsAuthentication { get; set; }

        [DataMember(Name = "nonPooledConnection")]
        public bool NonPooledConnection { get; set; }

        [DataMember(Name = "metadataCredentials")]
        public MetadataCredentials MetadataCredentials { get; set; }
    }
}
