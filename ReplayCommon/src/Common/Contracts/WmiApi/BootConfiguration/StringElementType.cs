namespace Replay.Common.Contracts.WmiApi.BootConfiguration
{
    /// <summary>
    /// String elements of boot configuration objects.
    /// </summary>
    public enum StringElementType : uint
    {
        OsLoaderPath = 0x12000002,
        Description = 0x12000004,
        SystemRoot = 0x22000002,
        SdiPath = 0x32000004
    }
}
