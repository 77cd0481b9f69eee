using System;
using System.Runtime.Serialization;
using Replay.Common.Contracts.CollectionDataContracts;
using Replay.Common.Contracts.Metadata.Storage;

namespace Replay.Common.Contracts.Virtualization.HyperV.Protection
{
    /// <summary>
    /// A virtual disk of a Hyper-V machine shown as a volume of the machine; a remote one (on an SMB
    /// share) lists the servers that may own its share.
    /// </summary>
    [DataContract(Name = "hyperVDeviceAsVolume", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class HyperVDeviceAsVolume : Volume
    {
        [DataMember(Name = "virtualDiskPath", Order = 1)]
        public string VirtualDiskPath { get; set; }

        [DataMember(Name = "isRemote", Order = 2)]
        public bool IsRemote { get; set; }

        [DataMember(Name = "possibleOwnerHosts", Order = 3)]
        public StringCollection PossibleOwnerHosts { get; set; }

        [DataMember(Name = "isShared", Order = 4)]
        public bool IsShared { get; set; }

        [DataMember(Name = "virtualDiskId", Order = 5)]
        public Guid VirtualDiskId { get; set; }

        [DataMember(Name = "virtualDiskFormat", Order = 6)]
        public VirtualHardDiskFormat VirtualDiskFormat { get; set; }

        /// <summary>
        /// The signature of the virtual disk that holds the volume (machines whose disks share a signature share the disk).
        /// </summary>
        [DataMember(Name = "diskSignature", Order = 7)]
        public string DiskSignature { get; set; }
    }
}
