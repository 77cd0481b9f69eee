using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Metadata.Storage
{
    /// <summary>
    /// The bus through which a disk is attached, in the order the operating system numbers them.
    /// </summary>
    [DataContract(Name = "storageBusType", Namespace = "http://ralridor.com/management/api/2010/05")]
    public enum StorageBusType
    {
        [EnumMember]
        Unknown,

        [EnumMember]
        Scsi,

        [EnumMember]
        Atapi,

        [EnumMember]
        Ata,

        [EnumMember]
        Ieee1394,

        [EnumMember]
        Ssa,

        [EnumMember]
        Fibre,

        [EnumMember]
        Usb,

        [EnumMember]
        Raid,

        [EnumMember]
        IScsi,

        [EnumMember]
        Sas,

        [EnumMember]
        Sata,

        [EnumMember]
        Sd,

        [EnumMember]
        Mmc,

        [EnumMember]
        Virtual,

        [EnumMember]
        FileBackedVirtual
    }
}
