/*
 * Describes one SQL Server instance of a restore: its name, whether it is clustered, its databases
 * and the credentials to reach it; SqlInstancesCollection holds a list of these.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Common.Contracts.Metadata;
using Replay.Common.Contracts.Metadata.Sql;

namespace Replay.Common.Contracts.Rollback
{
    [DataContract(Name = "sqlInstance", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class SqlInstance
    {
        public SqlInstance()
        {
            // Databases starts empty; Credentials stays null until set.
            Databases = new SqlDatabasesCollection();
        }

        [DataMember(Name = "instanceName")]
        public string InstanceName { get; set; }

        [DataMember(Name = "isClustered")]
        public bool IsClustered { get; set; }

        [DataMember(Name = "databases")]
        public SqlDatabasesCollection Databases { get; set; }

        [DataMember(Name = "credentials")]
        public InstanceCredentials Credentials { get; set; }
    }
}
