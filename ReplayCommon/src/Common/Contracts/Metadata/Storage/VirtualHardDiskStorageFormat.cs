using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Metadata.Storage
{
    /// <summary>
    /// The format of the file that holds a virtual disk.
    /// </summary>
    [DataContract(Name = "virtualHardDiskStorageFormat", Namespace = "http://ralridor.com/management/api/2010/05")]
    public enum VirtualHardDiskStorageFormat
    {
        [EnumMember]
        Unknown = 0,

        [EnumMember]
        Vhd = 1,

        [EnumMember]
        Vhdx = 2,

        [EnumMember]
        Vmdk = 3,

        [EnumMember]
        Vdi = 4,

        [EnumMember]
        Qcow2 = 5
    }
}
