using System;
using System.Globalization;
using System.Linq;
using Replay.Common.Contracts.Metadata.System;

namespace Replay.Common.SSHClient
{
    /// <summary>
    /// The distribution of a remote Linux machine, read from /etc/os-release. It reads as its
    /// name ("centos 7.3") where a string is wanted and as an operating system family where a
    /// family is wanted.
    /// </summary>
    public class LinuxDistribution
    {
        public LinuxDistribution(string id, string idLike, Version version)
        {
            Id = (id ?? string.Empty).Trim().ToLowerInvariant();
            IdLike = (idLike ?? string.Empty).Trim().ToLowerInvariant();
            Version = version;
        }

        /// <summary>The ID of os-release, e.g. "centos", "ubuntu", "opensuse-leap".</summary>
        public string Id { get; private set; }

        /// <summary>The ID_LIKE of os-release, e.g. "rhel fedora".</summary>
        public string IdLike { get; private set; }

        /// <summary>The version of the distribution, or null when unknown.</summary>
        public Version Version { get; private set; }

        public bool IsCentosBased()
        {
            return HasAny("centos", "rhel", "fedora", "rocky", "almalinux", "ol");
        }

        public bool IsCentos5Based()
        {
            return IsCentosBased() && Version != null && Version.Major == 5;
        }

        public bool IsCentos7Based()
        {
            return IsCentosBased() && Version != null && Version.Major == 7;
        }

        public bool IsOpensuseBased()
        {
            return HasAny("opensuse", "suse", "sles", "opensuse-leap", "opensuse-tumbleweed");
        }

        public bool IsDebianBased()
        {
            return HasAny("debian", "ubuntu");
        }

        public override string ToString()
        {
            return Version == null ? Id : string.Format(CultureInfo.InvariantCulture, "{0} {1}", Id, Version);
        }

        public static implicit operator string(LinuxDistribution distribution)
        {
            return distribution == null ? null : distribution.ToString();
        }

        public static implicit operator OperatingSystemFamily(LinuxDistribution distribution)
        {
            if (distribution == null)
            {
                return OperatingSystemFamily.Unknown;
            }

            return distribution.IsCentosBased() ? OperatingSystemFamily.CentOS : OperatingSystemFamily.Linux;
        }

        private bool HasAny(params string[] names)
        {
            var all = new[] { Id }.Concat(IdLike.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries));
            return all.Any(n => names.Contains(n));
        }
    }
}
