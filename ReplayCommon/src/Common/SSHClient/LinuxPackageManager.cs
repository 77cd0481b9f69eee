/*
 * Queries and changes packages on a remote Linux machine by building shell commands for its
 * package tool and running them through RemoteLinuxMachine. Read-only checks go through RunPlain
 * without elevation and judge by exit code and standard output. Installs, removals and cache
 * refreshes go through RunChange. RunChange first polls until no other process holds the package
 * database, then calls the caller's callback, then runs the command elevated. Command picks the
 * apt, yum or zypper text from the type fixed at construction, so every change throws
 * NotSupportedException when that type is Unknown.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Threading;
using Replay.Common.Contracts.Metadata.System;

namespace Replay.Common.SSHClient
{
    /// <summary>
    /// The package manager (apt, yum or zypper) of a remote Linux machine. Changes run elevated.
    /// </summary>
    internal class LinuxPackageManager : ILinuxPackageManager
    {
        /// <summary>
        /// Longest time WaitForPackageManager keeps polling a held lock; once it passes, the change
        /// runs anyway.
        /// </summary>
        private static readonly TimeSpan LockWaitLimit = TimeSpan.FromMinutes(10);
        /// <summary>
        /// Pause between lock checks, so a full ten-minute wait makes about 120 checks.
        /// </summary>
        private static readonly TimeSpan LockPollInterval = TimeSpan.FromSeconds(5);

        private readonly RemoteLinuxMachine _machine;
        private readonly LinuxPackageManagerType _type;

        public LinuxPackageManager(RemoteLinuxMachine machine, LinuxPackageManagerType type)
        {
            _machine = machine;
            _type = type;
        }

        /// <summary>
        /// On apt, dpkg-query prints the package's status words, and the package counts as
        /// installed only when they include "install ok installed". On every other type, Unknown
        /// included, rpm -q decides by exit code alone.
        /// </summary>
        public bool CheckIfPackageInstalled(string packageName)
        {
            string quoted = RemoteLinuxMachine.Quote(packageName);
            if (_type == LinuxPackageManagerType.Apt)
            {
                var result = _machine.RunPlain("dpkg-query -W -f='${Status}' " + quoted + " 2>/dev/null");
                return result.ExitCode == 0 && (result.ExitSignal ?? string.Empty).Contains("install ok installed");
            }

            return _machine.RunPlain("rpm -q " + quoted).ExitCode == 0;
        }

        /// <summary>
        /// Asks the repositories rather than the local database. apt-cache show counts only with
        /// non-blank output and yum by exit code alone. Zypper also needs its output to lack "not
        /// found" in any letter case.
        /// </summary>
        public bool CheckIfPackageAvailable(string packageName)
        {
            string quoted = RemoteLinuxMachine.Quote(packageName);
            switch (_type)
            {
                case LinuxPackageManagerType.Apt:
                    var apt = _machine.RunPlain("apt-cache show " + quoted + " 2>/dev/null");
                    return apt.ExitCode == 0 && !string.IsNullOrWhiteSpace(apt.ExitSignal);
                case LinuxPackageManagerType.Yum:
                    return _machine.RunPlain("yum -q info " + quoted).ExitCode == 0;
                case LinuxPackageManagerType.Zypper:
                    var zypper = _machine.RunPlain("zypper --non-interactive info " + quoted);
                    return zypper.ExitCode == 0 && (zypper.ExitSignal ?? string.Empty).IndexOf("not found", StringComparison.OrdinalIgnoreCase) < 0;
                default:
                    throw UnknownPackageManager();
            }
        }

        /// <summary>
        /// Installs from the configured repositories with prompts turned off. The elevated
        /// command's result is returned as is, so a failed install shows up as a non-zero ExitCode.
        /// </summary>
        public OperatingSystemCommandResult InstallPackage(string packageName, Action waitingCallback = null, Action installingCallback = null)
        {
            string quoted = RemoteLinuxMachine.Quote(packageName);
            return RunChange(Command("DEBIAN_FRONTEND=noninteractive apt-get install -y " + quoted,
                                     "yum install -y " + quoted,
                                     "zypper --non-interactive install " + quoted), waitingCallback, installingCallback);
        }

        /// <summary>
        /// On apt, dpkg -i does not fetch dependencies, so when it fails apt-get install -f
        /// resolves them, and the result is that second command's. yum and zypper install the file
        /// with signature checks off.
        /// </summary>
        public OperatingSystemCommandResult InstallLocalPackage(string packagePath, Action waitingCallback = null, Action installingCallback = null)
        {
            // The path may be a shell pattern ("*.rpm"), so it is not quoted.
            return RunChange(Command("DEBIAN_FRONTEND=noninteractive dpkg -i " + packagePath + " || DEBIAN_FRONTEND=noninteractive apt-get install -f -y",
                                     "yum localinstall -y --nogpgcheck " + packagePath,
                                     "zypper --non-interactive --no-gpg-checks install " + packagePath), waitingCallback, installingCallback);
        }

        public OperatingSystemCommandResult RemovePackage(string packageName, Action waitingCallback = null, Action removingCallback = null)
        {
            string quoted = RemoteLinuxMachine.Quote(packageName);
            return RunChange(Command("DEBIAN_FRONTEND=noninteractive apt-get remove -y " + quoted,
                                     "yum remove -y " + quoted,
                                     "zypper --non-interactive remove " + quoted), waitingCallback, removingCallback);
        }

        public OperatingSystemCommandResult RefreshCaches(string repositoryName = null)
        {
            bool all = string.IsNullOrEmpty(repositoryName);
            string quoted = RemoteLinuxMachine.Quote(repositoryName);
            // A null or empty name refreshes every cache. With a name, yum disables all
            // repositories and enables only the named one for both the expire and the rebuild
            // step, and zypper refreshes only that one. apt-get update refreshes every source
            // either way. There are no callbacks, but the lock wait still happens.
            return RunChange(Command("apt-get update",
                                     all ? "yum clean expire-cache && yum makecache" : "yum clean expire-cache --disablerepo='*' --enablerepo=" + quoted + " && yum makecache --disablerepo='*' --enablerepo=" + quoted,
                                     all ? "zypper --non-interactive refresh" : "zypper --non-interactive refresh " + quoted), null, null);
        }

        /// <summary>
        /// Returns one entry for each given name that is installed, in input order. Null input
        /// gives an empty list, and null, empty or uninstalled names are skipped.
        /// </summary>
        public IEnumerable<ProductInfo> GetProductInfoList(IEnumerable<string> packageNames)
        {
            var result = new List<ProductInfo>();
            if (packageNames == null)
            {
                return result;
            }

            foreach (var packageName in packageNames)
            {
                if (string.IsNullOrEmpty(packageName))
                {
                    continue;
                }

                string quoted = RemoteLinuxMachine.Quote(packageName);
                // rpm is given a format that prints the same "install ok installed|version" shape
                // as the dpkg-query output, so both pass through one check and one split below.
                var query = _type == LinuxPackageManagerType.Apt
                                ? _machine.RunPlain("dpkg-query -W -f='${Status}|${Version}' " + quoted + " 2>/dev/null")
                                : _machine.RunPlain("rpm -q --qf 'install ok installed|%{VERSION}' " + quoted);
                string output = (query.ExitSignal ?? string.Empty).Trim();
                if (query.ExitCode != 0 || !output.Contains("install ok installed|"))
                {
                    continue;
                }

                // The version is everything after the last '|': "install ok
                // installed|1:6.2.0.1234-1" yields "1:6.2.0.1234-1".
                string versionText = output.Substring(output.LastIndexOf('|') + 1);
                // Version may be null when ParseVersion finds no usable number.
                result.Add(new ProductInfo
                {
                    Name = packageName,
                    PackageName = packageName,
                    Version = ParseVersion(versionText)
                });
            }

            return result;
        }

        private static Version ParseVersion(string text)
        {
            // "1:6.2.0.1234-1" gives 6.2.0.1234.
            var match = Regex.Match(text ?? string.Empty, @"(?:\d+:)?(\d+(?:\.\d+){0,3})");
            // Version needs at least two parts, so a lone number gets ".0": "7-1" matches "7" and
            // parses as 7.0. At most four parts are taken, which is Version's own limit. Null
            // comes back when no digits match or parsing fails.
            Version version;
            if (match.Success && Version.TryParse(match.Groups[1].Value.Contains(".") ? match.Groups[1].Value : match.Groups[1].Value + ".0", out version))
            {
                return version;
            }

            return null;
        }

        private OperatingSystemCommandResult RunChange(string command, Action waitingCallback, Action workingCallback)
        {
            // The order is fixed: wait for the lock, tell the caller the work is starting, then
            // run elevated. If the wait times out, the command still runs while the lock is held.
            WaitForPackageManager(waitingCallback);
            if (workingCallback != null)
            {
                workingCallback();
            }

            return _machine.ExecuteCommand(command, ElevationRequestStrategy.Elevated);
        }

        /// <summary>
        /// Waits while another process holds the package manager.
        /// </summary>
        private void WaitForPackageManager(Action waitingCallback)
        {
            // Each check exits 0 while the lock is held. For apt, fuser finds a process using a
            // dpkg or apt lock file. For yum and zypper, kill -0 succeeds when the PID in the pid
            // file is alive, and zypper also needs that file to be non-empty.
            string check = Command("fuser /var/lib/dpkg/lock /var/lib/dpkg/lock-frontend /var/lib/apt/lists/lock >/dev/null 2>&1",
                                   "test -e /var/run/yum.pid && kill -0 $(cat /var/run/yum.pid) 2>/dev/null",
                                   "test -e /run/zypp.pid && test -s /run/zypp.pid && kill -0 $(cat /run/zypp.pid) 2>/dev/null");
            DateTime limit = DateTime.UtcNow + LockWaitLimit;
            bool notified = false;
            // Stops as soon as a check reports the lock free, or once the limit passes. The
            // callback fires only once, on the first held check. PreferredIfPossible runs the
            // check through sudo when the user has it.
            while (_machine.ExecuteCommand(check, ElevationRequestStrategy.PreferredIfPossible).ExitCode == 0 && DateTime.UtcNow < limit)
            {
                if (!notified && waitingCallback != null)
                {
                    waitingCallback();
                    notified = true;
                }

                Thread.Sleep(LockPollInterval);
            }
        }

        /// <summary>
        /// Picks the text for the type fixed at construction. Unknown throws, and that is how every
        /// change method rejects an unsupported machine.
        /// </summary>
        private string Command(string apt, string yum, string zypper)
        {
            switch (_type)
            {
                case LinuxPackageManagerType.Apt:
                    return apt;
                case LinuxPackageManagerType.Yum:
                    return yum;
                case LinuxPackageManagerType.Zypper:
                    return zypper;
                default:
                    throw UnknownPackageManager();
            }
        }

        private static NotSupportedException UnknownPackageManager()
        {
            return new NotSupportedException(string.Format(CultureInfo.InvariantCulture, "The remote machine has no supported package manager (apt, yum or zypper)."));
        }
    }
}
