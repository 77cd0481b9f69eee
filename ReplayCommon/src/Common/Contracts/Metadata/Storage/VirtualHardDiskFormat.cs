using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Metadata.Storage
{
    /// <summary>
    /// The file format of a virtual hard disk.
    /// </summary>
    [DataContract(Namespace = "http://ralridor.com/management/api/2010/05")]
    public enum VirtualHardDiskFormat
    {
        [EnumMember]
        Unknown = 0,

        [EnumMember]
        Vhd,

        [EnumMember]
        Vhdx,

        [EnumMember]
        VHDSet,

        [EnumMember]
        Vmdk
    }
}
