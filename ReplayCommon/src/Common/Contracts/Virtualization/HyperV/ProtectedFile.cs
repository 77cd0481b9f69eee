using System;
using System.Runtime.Serialization;
using Replay.Agent.Contracts.HyperV.Protection;

namespace Replay.Common.Contracts.Virtualization.HyperV
{
    /// <summary>
    /// A virtual disk file of a protected machine and the ids the hosts protecting it gave it
    /// (per host; for a shared disk of a cluster also per node).
    /// </summary>
    [DataContract(Name = "protectedFile", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class ProtectedFile
    {
        public ProtectedFile()
        {
        }

        public ProtectedFile(string virtualDiskPath, FileIdInfo fileIdInfo, Guid agentId, bool isShared)
        {
            VirtualDiskPath = virtualDiskPath;
            FileIdInfo = fileIdInfo;
            IsShared = isShared;
            FileToHostMapping = new HyperVServerFileIdInfoCollection();
            FileToHostMapping.AddHyperVServerFileIdInfo(agentId, fileIdInfo);
            if (isShared)
            {
                ClusterRepresentation = new ClusterNodesFileIdInfoCollection();
            }
        }

        [DataMember(Name = "virtualDiskPath", Order = 1)]
        public string VirtualDiskPath { get; set; }

        /// <summary>The id the first protecting host gave the file.</summary>
        [DataMember(Name = "fileIdInfo", Order = 2)]
        public FileIdInfo FileIdInfo { get; set; }

        [DataMember(Name = "isShared", Order = 3)]
        public bool IsShared { get; set; }

        [DataMember(Name = "fileToHostMapping", Order = 4)]
        public HyperVServerFileIdInfoCollection FileToHostMapping { get; set; }

        /// <summary>For a file on a cluster shared volume, the id on each node; null otherwise.</summary>
        [DataMember(Name = "clusterRepresentation", Order = 5)]
        public ClusterNodesFileIdInfoCollection ClusterRepresentation { get; set; }
    }
}
