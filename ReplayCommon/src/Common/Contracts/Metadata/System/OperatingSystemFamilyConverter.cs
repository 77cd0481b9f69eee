/*
 * Maps free-text operating system names to OperatingSystemFamily by a case-insensitive substring
 * search over an ordered fragment table, and maps families back to readable names through a
 * dictionary. The two tables are separate, so a name read in and turned back may differ: "Windows
 * Server 2019" gives WindowsServer2016, which reads back as "Windows Server 2016". Aliases share
 * their value's single dictionary entry.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Replay.Common.Contracts.Metadata.System
{
    /// <summary>
    /// Converts between the operating system names that machines report (for example a VM's guest
    /// full name, "Microsoft Windows Server 2012 R2 (64-bit)") and <see cref="OperatingSystemFamily"/>.
    /// </summary>
    public static class OperatingSystemFamilyConverter
    {
        // Checked in order: a more specific fragment comes before the fragments it contains.
        private static readonly KeyValuePair<string, OperatingSystemFamily>[] _fragments =
        {
            Pair("windows 11", OperatingSystemFamily.Windows11),
            Pair("windows 10", OperatingSystemFamily.Windows10),
            Pair("server 2022", OperatingSystemFamily.WindowsServer2016),
            Pair("server 2019", OperatingSystemFamily.WindowsServer2016),
            Pair("server 2016", OperatingSystemFamily.WindowsServer2016),
            Pair("2012 r2", OperatingSystemFamily.Win2012_R2),
            Pair("server 2012", OperatingSystemFamily.WindowsServer2012),
            Pair("windows 8", OperatingSystemFamily.Client8),
            Pair("windows 7", OperatingSystemFamily.Client7),
            Pair("server 2008", OperatingSystemFamily.Server2008Family),
            Pair("vista", OperatingSystemFamily.ClientVista),
            Pair("2003 r2", OperatingSystemFamily.WindowsServer2003R2),
            Pair("small business server 2003", OperatingSystemFamily.Windows2003SbsOrServer),
            Pair("server 2003", OperatingSystemFamily.Server2003Family),
            Pair("windows xp", OperatingSystemFamily.ClientXp),
            Pair("windows 2000", OperatingSystemFamily.Server2000Family),
            Pair("windows 9", OperatingSystemFamily.Version9x),
            Pair("windows me", OperatingSystemFamily.Version9x),
            Pair("centos", OperatingSystemFamily.CentOS),
            Pair("linux", OperatingSystemFamily.Linux),
            Pair("ubuntu", OperatingSystemFamily.Linux),
            Pair("debian", OperatingSystemFamily.Linux),
            Pair("red hat", OperatingSystemFamily.Linux),
            Pair("suse", OperatingSystemFamily.Linux),
            Pair("mac os", OperatingSystemFamily.Mac),
            Pair("os x", OperatingSystemFamily.Mac),
            Pair("darwin", OperatingSystemFamily.Mac),
            Pair("windows", OperatingSystemFamily.Windows),
        };

        /// <summary>
        /// Keyed by enum value, so aliases such as WindowsServer2012R2 find the Win2012_R2 text;
        /// Windows2003RConServer shares the text of Server2003Family, and None has no entry.
        /// </summary>
        private static readonly Dictionary<OperatingSystemFamily, string> _names = new Dictionary<OperatingSystemFamily, string>
        {
            { OperatingSystemFamily.Linux, "Linux" },
            { OperatingSystemFamily.CentOS, "CentOS" },
            { OperatingSystemFamily.Mac, "Mac OS" },
            { OperatingSystemFamily.Version9x, "Windows 9x" },
            { OperatingSystemFamily.Windows, "Windows" },
            { OperatingSystemFamily.Server2000Family, "Windows 2000" },
            { OperatingSystemFamily.ClientXp, "Windows XP" },
            { OperatingSystemFamily.Server2003Family, "Windows Server 2003" },
            { OperatingSystemFamily.Windows2003SbsOrServer, "Windows Small Business Server 2003" },
            { OperatingSystemFamily.Windows2003RConServer, "Windows Server 2003" },
            { OperatingSystemFamily.WindowsServer2003R2, "Windows Server 2003 R2" },
            { OperatingSystemFamily.ClientVista, "Windows Vista" },
            { OperatingSystemFamily.Server2008Family, "Windows Server 2008" },
            { OperatingSystemFamily.Client7, "Windows 7" },
            { OperatingSystemFamily.Client8, "Windows 8" },
            { OperatingSystemFamily.WindowsServer2012, "Windows Server 2012" },
            { OperatingSystemFamily.Win2012_R2, "Windows Server 2012 R2" },
            { OperatingSystemFamily.Windows10, "Windows 10" },
            { OperatingSystemFamily.WindowsServer2016, "Windows Server 2016" },
            { OperatingSystemFamily.Windows11, "Windows 11" },
        };

        /// <summary>
        /// The family of an operating system name; <see cref="OperatingSystemFamily.Unknown"/> for a
        /// name that is empty or not recognized.
        /// </summary>
        public static OperatingSystemFamily ToOperatingSystemFamilyType(string operatingSystem)
        {
            // Null, empty and whitespace-only names return Unknown without searching.
            if (string.IsNullOrWhiteSpace(operatingSystem))
            {
                return OperatingSystemFamily.Unknown;
            }

            // Lowering with the invariant culture lets the lower-case fragments match any casing,
            // e.g. "Microsoft Windows Server 2012 R2 (64-bit)" becomes "microsoft windows server
            // 2012 r2 (64-bit)".
            string name = operatingSystem.ToLowerInvariant();
            // The first matching fragment wins: for that name "2012 r2" is checked before "server
            // 2012", giving Win2012_R2, and the bare "windows" fragment comes last as the
            // catch-all for any other Windows name.
            foreach (var fragment in _fragments)
            {
                // String.Contains compares ordinally, so a fragment must appear verbatim in the
                // lowered name.
                if (name.Contains(fragment.Key))
                {
                    return fragment.Value;
                }
            }

            // Reached only when no fragment occurs, e.g. "FreeBSD 13", which holds none of them.
            return OperatingSystemFamily.Unknown;
        }

        /// <summary>
        /// The readable name of a family; for a family without one, <paramref name="unknownName"/>,
        /// or the family's own name when that is null.
        /// </summary>
        public static string ToOperatingSystemFamilyName(OperatingSystemFamily family, string unknownName = null)
        {
            string name;
            // Lookup is by value, so an alias finds the entry of the value it shares.
            if (_names.TryGetValue(family, out name))
            {
                return name;
            }

            // A family with no entry, such as None, gives unknownName when one is passed, else the
            // enum's own name text.
            return unknownName ?? family.ToString();
        }

        /// <summary>
        /// Builds one fragment table entry, keeping the table's initializer short.
        /// </summary>
        private static KeyValuePair<string, OperatingSystemFamily> Pair(string fragment, OperatingSystemFamily family)
        {
            return new KeyValuePair<string, OperatingSystemFamily>(fragment, family);
        }
    }
}
