using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Rollback
{
    /// <summary>
    /// A warning about a Oracle database that could not be dismounted or mounted again around a restore.
    /// </summary>
    [DataContract(Name = "remountOracleDatabaseWarning", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class RemountOracleDatabaseWarning : RemountDatabaseWarning
    {
        [DataMember(Name = "oracleInstanceName")]
        public string OracleInstanceName { get; set; }

        [DataMember(Name = "oracleDatabaseName")]
        public string OracleDatabaseName { get; set; }
    }
}
