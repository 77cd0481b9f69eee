namespace Replay.Common.Contracts.WmiApi.BootConfiguration
{
    /// <summary>
    /// Kinds of device a device element names.
    /// </summary>
    public enum BcdDeviceType
    {
        Boot = 1,
        Partition = 2,
        File = 3,
        RamDisk = 4
    }
}
