using System;
using System.IO;
using System.Runtime.Serialization;

namespace Replay.Core.Implementation.Repositories.FileAbstraction.Indexes
{
    /// <summary>
    /// Settings of the index entries map service: the folder that holds the on-disk maps of mounted volume images.
    /// </summary>
    [DataContract]
    public class IndexEntriesMapServiceConfiguration
    {
        public IndexEntriesMapServiceConfiguration()
        {
            MountMapPath = Path.Combine(Path.GetTempPath(), "MountMaps");
        }

        /// <summary>
        /// Gets or sets the folder of the map files; every map in it is removed when the service starts.
        /// </summary>
        [DataMember]
        public string MountMapPath { get; set; }
    }
}
