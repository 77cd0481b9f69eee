using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Metadata.VolumeGroups
{
    /// <summary>
    /// An Oracle instance with files on a volume, and its database.
    /// </summary>
    [DataContract(Name = "oracleInstanceComponent", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class OracleInstanceComponent
    {
        [DataMember(Name = "name")]
        public string Name { get; set; }

        [DataMember(Name = "oracleHomePath")]
        public string OracleHomePath { get; set; }

        [DataMember(Name = "database")]
        public OracleDatabaseComponent Database { get; set; }
    }
}
