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
        [DataMember(Name = "virtualDiskPath")]
        public string VirtualDiskPath { get; set; }

        [DataMember(Name = "isRemote")]
        public bool IsRemote { get; set; }

        [DataMember(Name = "possibleOwnerHosts")]
        public StringCollection PossibleOwnerHosts { get; set; }

        [DataMember(Name = "isShared")]
        public bool IsShared { get; set; }

        [DataMember(Name = "virtualDiskId")]
        public Guid VirtualDiskId { get; set; }

        [DataMember(Name = "virtualDiskFormat")]
        public VirtualHardDiskFormat VirtualDiskFormat { get; set; }

        /// <summary>
        /// The signature of the virtual disk that holds the volume (machines whose disks share a signature share the disk).
        /// </summary>
        [DataMember(Name = "diskSignature")]
        public string DiskSignature { get; set; }
    }
}
