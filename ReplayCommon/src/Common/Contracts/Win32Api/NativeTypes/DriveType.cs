namespace Replay.Common.Contracts.Win32Api.NativeTypes
{
    /// <summary>
    /// The kind of a drive (GetDriveType; Win32_LogicalDisk.DriveType).
    /// </summary>
    public enum DriveType : uint
    {
        Unknown = 0,
        NoRootDirectory = 1,
        Removable = 2,
        Fixed = 3,
        Network = 4,
        CdRom = 5,
        RamDisk = 6,
    }
}
