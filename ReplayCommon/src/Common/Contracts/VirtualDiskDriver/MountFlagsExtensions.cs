namespace Replay.Common.Contracts.VirtualDiskDriver
{
    using System.Linq;

    /// <summary>
    /// Tests of mount flags.
    /// </summary>
    public static class MountFlagsExtensions
    {
        /// <summary>Whether any of the flags given is set in the value.</summary>
        public static bool HasAnyFlag(this MountFlags value, params MountFlags[] flags)
        {
            return flags != null && flags.Any(flag => (value & flag) == flag && flag != 0);
        }
    }
}
