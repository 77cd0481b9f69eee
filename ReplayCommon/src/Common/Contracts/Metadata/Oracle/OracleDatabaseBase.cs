using System;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Metadata.Oracle
{
    /// <summary>
    /// What an Oracle database of an agent's metadata and one found on a volume image share.
    /// </summary>
    [KnownType(typeof(OracleDatabase))]
    [DataContract(Name = "oracleDatabaseBase", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class OracleDatabaseBase
    {
        [DataMember(Name = "databaseId", Order = 1)]
        public string DatabaseId { get; set; }

        [DataMember(Name = "name", Order = 2)]
        public string DatabaseName { get; set; }
    }
}
