namespace Replay.Common.Contracts.Metadata.System
{
    /// <summary>
    /// The processor architecture of a system; I386 is another name of X86, x64 of X64.
    /// </summary>
    public enum ProcessorArchitecture
    {
        NotSet = 0,
        X86 = 1,
        I386 = X86,
        X64 = 2,
        x64 = X64,
    }
}
