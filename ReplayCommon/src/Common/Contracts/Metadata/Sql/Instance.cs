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

        [DataMember(Name = "databases")]
        public List<Database> Databases { get; set; }

        [DataMember(Name = "versionNumber")]
        public string VersionNumber { get; set; }

        [DataMember(Name = "isCluster")]
        public bool? IsCluster { get; set; }

        [DataMember(Name = "isRunning")]
        public bool IsRunning { get; set; }

        [DataMember(Name = "installPath")]
        public string InstallPath { get; set; }

        [DataMember(Name = "displayInstallPath")]
        public string DisplayInstallPath { get; set; }

        [DataMember(Name = "installVolume")]
        public VolumeName InstallVolume { get; set; }

        /// <summary>
        /// Why the instance's metadata could not be read; null where it was.
        /// </summary>
        [DataMember(Name = "metadataError")]
        public WCFClientBase.ServerError MetadataError { get; set; }
    }
}
