using System.Runtime.Serialization;
using Replay.Common.Contracts.Metadata.Storage;

namespace Replay.Common.Contracts.Metadata.Oracle
{
    /// <summary>
    /// An online redo log or archived log file of an Oracle database.
    /// </summary>
    [DataContract(Name = "oracleLogFile", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class OracleLogFile
    {
        [DataMember(Name = "path", Order = 1)]
        public string Path { get; set; }

        [DataMember(Name = "displayPath", Order = 2)]
        public string DisplayPath { get; set; }

        [DataMember(Name = "pathVolume", Order = 3)]
        public VolumeName PathVolume { get; set; }
    }
}
