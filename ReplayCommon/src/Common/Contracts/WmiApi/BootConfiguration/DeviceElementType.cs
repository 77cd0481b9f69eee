namespace Replay.Common.Contracts.WmiApi.BootConfiguration
{
    /// <summary>
    /// Device elements of boot configuration objects.
    /// </summary>
    public enum DeviceElementType : uint
    {
        Device = 0x11000001,
        OsDevice = 0x21000001,
        SdiDevice = 0x31000003
    }
}
