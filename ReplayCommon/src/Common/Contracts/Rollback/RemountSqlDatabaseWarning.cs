using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Rollback
{
    /// <summary>
    /// A warning about a SQL Server database that could not be dismounted or mounted again around a restore.
    /// </summary>
    [DataContract(Name = "remountSqlDatabaseWarning", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class RemountSqlDatabaseWarning : RemountDatabaseWarning
    {
        [DataMember(Name = "sqlInstanceName")]
        public string SqlInstanceName { get; set; }

        [DataMember(Name = "sqlDatabaseName")]
        public string SqlDatabaseName { get; set; }
    }
}
