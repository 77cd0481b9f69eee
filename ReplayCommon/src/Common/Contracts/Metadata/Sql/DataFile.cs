using System.Runtime.Serialization;
using Replay.Common.Contracts.Metadata.Storage;

namespace Replay.Common.Contracts.Metadata.Sql
{
    [DataContract(Name = "dataFile", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class DataFile
    {
        /// <summary>
        /// The path of the file as the Core reaches it.
        /// </summary>
        [DataMember(Name = "path", Order = 1)]
        public string Path { get; set; }

        /// <summary>
        /// The path of the file as the protected machine names it.
        /// </summary>
        [DataMember(Name = "displayPath", Order = 2)]
        public string DisplayPath { get; set; }

        [DataMember(Name = "pathVolume", Order = 3)]
        public VolumeName PathVolume { get; set; }
    }
}
