using System.Runtime.Serialization;
using Replay.Common.Contracts.Metadata.Oracle;

namespace Replay.Core.Contracts.Oracle.IntegrityCheck
{
    /// <summary>
    /// A data file to check, with its path on the mounted volume image.
    /// </summary>
    [DataContract(Name = "oracleDataFileToCheck", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class OracleDataFileToCheck
    {
        [DataMember(Name = "dataFile")]
        public OracleDataFile DataFile { get; set; }

        [DataMember(Name = "pathOnMountedVolume")]
        public string PathOnMountedVolume { get; set; }
    }
}
