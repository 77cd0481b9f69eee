namespace Replay.Common.Contracts.Storage
{
    /// <summary>
    /// The bus a disk is attached through (the BusType values of the storage management API).
    /// </summary>
    public enum DiskBusType : ushort
    {
        Unknown = 0,
        Scsi = 1,
        Atapi = 2,
        Ata = 3,
        Ieee1394 = 4,
        Ssa = 5,
        FibreChannel = 6,
        Usb = 7,
        Raid = 8,
        Iscsi = 9,
        Sas = 10,
        Sata = 11,
        Sd = 12,
        Mmc = 13,
        Virtual = 14,
        FileBackedVirtual = 15,
        StorageSpaces = 16,
        NVMe = 17
    }
}
