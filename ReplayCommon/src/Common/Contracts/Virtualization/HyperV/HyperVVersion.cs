namespace Replay.Common.Contracts.Virtualization.HyperV
{
    /// <summary>
    /// The WMI interface of a Hyper-V host: Version1 is the root\virtualization namespace (2008/2008 R2),
    /// Version2 root\virtualization\v2 (2012), Version3 v2 with VHDX (2012 R2 and later).
    /// Unknown asks the connection to find out; Unavailable means Hyper-V can't be reached.
    /// </summary>
    public enum HyperVVersion
    {
        Unknown = 0,
        Unavailable,
        Version1,
        Version2,
        Version3,
        V2012 = Version2,
        V2012R2 = Version3,
    }
}
