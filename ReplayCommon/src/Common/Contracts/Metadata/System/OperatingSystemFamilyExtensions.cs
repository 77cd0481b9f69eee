/*
 * Classifies an OperatingSystemFamily value as Linux, Windows, Windows 10 or older, Windows 8 or
 * newer, or Windows Server. Most checks compare against the numeric order of the enum, so the
 * enum's member order is part of their meaning.
 */
namespace Replay.Common.Contracts.Metadata.System
{
    public static class OperatingSystemFamilyExtensions
    {
        public static bool IsLinux(this OperatingSystemFamily family)
        {
            // Only these two members count as Linux.
            return family == OperatingSystemFamily.Linux || family == OperatingSystemFamily.CentOS;
        }

        public static bool IsWindows(this OperatingSystemFamily family)
        {
            // Every member whose value is at or above Version9x counts as Windows, so any Windows
            // member must keep a value no lower than Version9x.
            return family >= OperatingSystemFamily.Version9x;
        }

        /// <summary>
        /// A Windows release before Windows 11 (its servers included).
        /// </summary>
        public static bool IsWindows10OrOlder(this OperatingSystemFamily family)
        {
            // Needs both conditions: the value must be Windows and also sit below Windows11 in the
            // enum order.
            return family.IsWindows() && family < OperatingSystemFamily.Windows11;
        }

        /// <summary>
        /// Windows 8, Server 2012 or a later Windows release.
        /// </summary>
        public static bool IsWindows8OrNewer(this OperatingSystemFamily family)
        {
            // This does not call IsWindows. It relies only on every member from Client8 upward
            // being a Windows release.
            return family >= OperatingSystemFamily.Client8;
        }

        public static bool IsWindowsServer(this OperatingSystemFamily family)
        {
            // An explicit list rather than a range: a member that is not named here returns false,
            // whatever its position in the enum.
            switch (family)
            {
                case OperatingSystemFamily.Server2000Family:
                case OperatingSystemFamily.Server2003Family:
                case OperatingSystemFamily.Windows2003SbsOrServer:
                case OperatingSystemFamily.Windows2003RConServer:
                case OperatingSystemFamily.WindowsServer2003R2:
                case OperatingSystemFamily.Server2008Family:
                case OperatingSystemFamily.WindowsServer2012:
                case OperatingSystemFamily.Win2012_R2:
                case OperatingSystemFamily.WindowsServer2016:
                    return true;
                default:
                    return false;
            }
        }
    }
}
