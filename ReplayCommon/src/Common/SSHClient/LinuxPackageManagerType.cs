namespace Replay.Common.SSHClient
{
    /// <summary>
    /// The package manager of a remote Linux machine. The lower case name is the suffix of the
    /// repository installer made for it.
    /// </summary>
    public enum LinuxPackageManagerType
    {
        Unknown = 0,
        Apt = 1,
        Yum = 2,
        Zypper = 3,
    }
}
