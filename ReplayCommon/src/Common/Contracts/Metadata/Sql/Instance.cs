using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using Replay.Common.Contracts.Metadata.Storage;

namespace Replay.Common.Contracts.Metadata.Sql
{
    /// <summary>
    /// A SQL Server instance as the metadata of a machine describes it.
    /// </summary>
    [DataContract(Name = "instance", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class Instance : Base.InstanceBase
    {
        public Instance()
        {
            Databases = new List<Database>();
        }

        [DataMember(Name = "databases", Order = 1)]
        public List<Database> Databases { get; set; }

        [DataMember(Name = "versionNumber", Order = 2)]
        public string VersionNumber { get; set; }

        [DataMember(Name = "isCluster", Order = 3)]
        public bool? IsCluster { get; set; }

        [DataMember(Name = "isRunning", Order = 4)]
        public bool IsRunning { get; set; }

        [DataMember(Name = "installPath", Order = 5)]
        public string InstallPath { get; set; }

        [DataMember(Name = "displayInstallPath", Order = 6)]
        public string DisplayInstallPath { get; set; }

        [DataMember(Name = "installVolume", Order = 7)]
        public VolumeName InstallVolume { get; set; }

        /// <summary>
        /// Why the instance's metadata could not be read; null where it was.
        /// </summary>
        [DataMember(Name = "metadataError", Order = 8)]
        public WCFClientBase.ServerError MetadataError { get; set; }
    }
}
