namespace Replay.Common.Contracts.WmiApi.BootConfiguration
{
    /// <summary>
    /// Object list elements of boot configuration objects.
    /// </summary>
    public enum ObjectListElementType : uint
    {
        DisplayOrder = 0x24000001
    }
}
