/*
 * Holds the path of one control file as found and as shown, plus the volume that the path lies on.
 */
using System.Runtime.Serialization;
using Replay.Common.Contracts.Metadata.Storage;

namespace Replay.Common.Contracts.Metadata.Oracle
{
    /// <summary>
    /// A control file of an Oracle database.
    /// </summary>
    [DataContract(Name = "oracleControlFile", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class OracleControlFile
    {
        [DataMember(Name = "path", Order = 1)]
        public string Path { get; set; }

        [DataMember(Name = "displayPath", Order = 2)]
        public string DisplayPath { get; set; }

        /// <summary>
        /// Serialized as its own member after both path strings.
        /// </summary>
        [DataMember(Name = "pathVolume", Order = 3)]
        public VolumeName PathVolume { get; set; }
    }
}
