using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Sql
{
    /// <summary>
    /// The configuration of the Core's SQL Server service.
    /// </summary>
    [DataContract(Name = "sqlConfiguration", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class SqlConfiguration
    {
        public SqlConfiguration()
        {
            CoreSqlSettings = new CoreSqlSettings();
        }

        [DataMember(Name = "coreSqlSettings")]
        public CoreSqlSettings CoreSqlSettings { get; set; }
    }
}
