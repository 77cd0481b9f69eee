using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Metadata.Sql.Base
{
    /// <summary>
    /// What every SQL Server instance has, whether it comes from a recovery point or from a live server.
    /// </summary>
    [KnownType(typeof(Instance))]
    [DataContract(Name = "instanceBase", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class InstanceBase
    {
        [DataMember(Name = "name", Order = 1)]
        public string Name { get; set; }

        [DataMember(Name = "version", Order = 2)]
        public SqlServerVersion Version { get; set; }
    }
}
