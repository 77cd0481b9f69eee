using System.Runtime.Serialization;
using Replay.Common.Contracts.Metadata.Oracle.Enums;

namespace Replay.Common.Contracts.Metadata.Oracle
{
    /// <summary>
    /// A data file of an Oracle database, and the result of its last integrity check.
    /// </summary>
    [DataContract(Name = "oracleDataFile", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class OracleDataFile
    {
        [DataMember(Name = "fileId", Order = 1)]
        public long FileId { get; set; }

        [DataMember(Name = "path", Order = 2)]
        public string Path { get; set; }

        [DataMember(Name = "lastFileIntegrityState", Order = 3)]
        public FileIntegrityState LastFileIntegrityState { get; set; }
    }
}
