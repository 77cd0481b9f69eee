namespace Replay.Common.VddkApi.Contracts.NativeTypes
{
    /// <summary>
    /// Controller a virtual disk is attached to (VixDiskLibAdapterType).
    /// </summary>
    public enum AdapterType
    {
        Ide = 1,
        ScsiBusLogic = 2,
        ScsiLsiLogic = 3,
        Unknown = 256
    }
}
