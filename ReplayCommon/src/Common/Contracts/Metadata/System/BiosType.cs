namespace Replay.Common.Contracts.Metadata.System
{
    /// <summary>
    /// The firmware of a machine. Legacy is another name of Bios, UEFI of Uefi.
    /// </summary>
    public enum BiosType
    {
        Undefined = 0,
        Bios = 1,
        Legacy = Bios,
        Uefi = 2,
        UEFI = Uefi,
    }
}
