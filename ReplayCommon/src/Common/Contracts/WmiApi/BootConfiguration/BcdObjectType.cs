namespace Replay.Common.Contracts.WmiApi.BootConfiguration
{
    /// <summary>
    /// Types of boot configuration objects, as the boot configuration data numbers them.
    /// </summary>
    public enum BcdObjectType : uint
    {
        BootManager = 0x10100002,
        OsLoader = 0x10200003,
        RamDiskOptions = 0x30000000
    }
}
