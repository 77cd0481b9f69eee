namespace Replay.Common.Contracts.WmiApi.BootConfiguration
{
    /// <summary>
    /// Integer elements of boot configuration objects.
    /// </summary>
    public enum IntegerElementType : uint
    {
        Timeout = 0x25000004
    }
}
