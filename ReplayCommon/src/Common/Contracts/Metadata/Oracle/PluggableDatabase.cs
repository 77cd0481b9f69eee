/*
 * Holds a pluggable database's name, its open mode as a plain string, and its data files;
 * DataFiles starts null because no constructor sets it.
 */
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Metadata.Oracle
{
    /// <summary>
    /// A pluggable database of an Oracle container database.
    /// </summary>
    [DataContract(Name = "pluggableDatabase", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class PluggableDatabase
    {
        [DataMember(Name = "name", Order = 1)]
        public string Name { get; set; }

        [DataMember(Name = "openMode", Order = 2)]
        public string OpenMode { get; set; }

        [DataMember(Name = "dataFiles", Order = 3)]
        public OracleDataFileCollection DataFiles { get; set; }
    }
}
