using System;
using System.Runtime.Serialization;
using Replay.Common.Contracts.CollectionDataContracts;
using Replay.Common.Contracts.Metadata.Storage;

namespace Replay.Common.Contracts.Virtualization.HyperV.Protection
{
    /// <summary>
    /// A virtual hard disk shared by several virtual machines of a Hyper-V cluster.
    /// </summary>
    [DataContract(Namespace = "http://ralridor.com/management/api/2010/05")]
    public class HyperVSharedVhdx
    {
        public HyperVSharedVhdx()
        {
            VirtualMachineIds = new GuidCollection();
            PossibleOwnerHosts = new StringCollection();
        }

        [DataMember(Order = 1)]
        public Guid VirtualDiskId { get; set; }

        [DataMember(Order = 2)]
        public string Name { get; set; }

        [DataMember(Order = 3)]
        public string VirtualDiskPath { get; set; }

        [DataMember(Order = 4)]
        public VirtualHardDiskFormat VirtualHardDiskFormat { get; set; }

        /// <summary>
        /// The virtual machines that the disk is attached to.
        /// </summary>
        [DataMember(Order = 5)]
        public GuidCollection VirtualMachineIds { get; set; }

        /// <summary>
        /// The hosts that may own the disk (the SMB servers holding its file).
        /// </summary>
        [DataMember(Order = 6)]
        public StringCollection PossibleOwnerHosts { get; set; }

        [DataMember(Order = 7)]
        public bool IsProtected { get; set; }
    }
}
