using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Metadata.Sql.Base
{
    [KnownType(typeof(Database))]
    [DataContract(Name = "databaseBase", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class DatabaseBase
    {
        [DataMember(Name = "name")]
        public string Name { get; set; }

        [DataMember(Name = "isOnline")]
        public bool IsOnline { get; set; }

        [DataMember(Name = "isSystemDatabase")]
        public bool IsSystemDatabase { get; set; }
    }
}
