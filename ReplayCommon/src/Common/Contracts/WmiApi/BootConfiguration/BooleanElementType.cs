namespace Replay.Common.Contracts.WmiApi.BootConfiguration
{
    /// <summary>
    /// Boolean elements of boot configuration objects (set on the recovery loader).
    /// </summary>
    public enum BooleanElementType : uint
    {
        UseLegacyNumLockBehavior = 0x26000010,
        OsDevice = 0x26000022
    }
}
