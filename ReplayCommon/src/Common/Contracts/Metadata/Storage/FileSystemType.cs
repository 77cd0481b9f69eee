using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Metadata.Storage
{
    /// <summary>
    /// File system of a volume.
    /// </summary>
    [DataContract(Name = "fileSystemType", Namespace = "http://ralridor.com/management/api/2010/05")]
    public enum FileSystemType
    {
        [EnumMember]
        Unknown,

        [EnumMember]
        Unrecognized,

        [EnumMember]
        Ntfs,

        [EnumMember]
        ReFS,

        [EnumMember]
        Fat,

        [EnumMember]
        Fat32,

        [EnumMember]
        Fatm,

        [EnumMember]
        ExFat,

        [EnumMember]
        Csvfs,

        [EnumMember]
        BasicDisk,

        [EnumMember]
        Ext2,

        [EnumMember]
        Ext3,

        [EnumMember]
        Ext4,

        [EnumMember]
        Xfs,

        [EnumMember]
        Btrfs,

        [EnumMember]
        Swap,

        [EnumMember]
        LinuxSwap,

        // Spellings of some callers (O3E Windows deployment, replay engine, rollback); the same values, not sent on the wire.
        NTFS = Ntfs,

        FAT = Fat,

        FAT32 = Fat32,
    }
}
