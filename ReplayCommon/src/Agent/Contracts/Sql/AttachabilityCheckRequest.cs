using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Agent.Contracts.Sql
{
    /// <summary>
    /// What the Core sends an agent to check SQL databases of a recovery point for attachability:
    /// how to reach the recovery point's volumes (the replay engine callback), where the database
    /// files lie on them, the instances and databases to check, and the Core's check settings.
    /// </summary>
    [DataContract(Name = "attachabilityCheckRequest", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class AttachabilityCheckRequest
    {
        public AttachabilityCheckRequest()
        {
            Instances = new List<InstanceInfo>();
            DatabaseFileLocations = new List<DatabaseFileLocationInfo>();
        }

        [DataMember(Name = "callbackInfo")]
        public ReplayEngineCallbackInfo CallbackInfo { get; set; }

        [DataMember(Name = "connectionTimeout")]
        public TimeSpan ConnectionTimeout { get; set; }

        [DataMember(Name = "executionTimeout")]
        public TimeSpan ExecutionTimeout { get; set; }

        [DataMember(Name = "sqlDatabaseLockTimeout")]
        public TimeSpan SqlDatabaseLockTimeout { get; set; }

        [DataMember(Name = "maxRetries")]
        public int MaxRetries { get; set; }

        [DataMember(Name = "maxDetachRetries")]
        public int MaxDetachRetries { get; set; }

        [DataMember(Name = "skipCheckWhenFileStreamPathTooLong")]
        public bool SkipCheckWhenFileStreamPathTooLong { get; set; }

        [DataMember(Name = "nonPooledConnection")]
        public bool NonPooledConnection { get; set; }

        [DataMember(Name = "instances")]
        public List<InstanceInfo> Instances { get; set; }

        [DataMember(Name = "databaseFileLocations")]
        public List<DatabaseFileLocationInfo> DatabaseFileLocations { get; set; }
    }
}
