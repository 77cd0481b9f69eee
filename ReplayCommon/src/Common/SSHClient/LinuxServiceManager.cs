/*
 * Checks, starts, stops and restarts services on a remote Linux machine through its
 * RemoteLinuxMachine. On first use, one remote command detects whether systemd runs, and the
 * cached answer picks systemctl or the SysV service command for every later call. Changes run
 * elevated. After a successful change the caller can have the code poll CheckIfServiceRunning
 * until the service reaches the expected state or a minute passes.
 */
using System;
using System.Threading;

namespace Replay.Common.SSHClient
{
    /// <summary>
    /// The services of a remote Linux machine, through systemctl where systemd runs and through
    /// the SysV "service" command otherwise.
    /// </summary>
    internal class LinuxServiceManager : ILinuxServiceManager
    {
        /// <summary>
        /// With 2-second polls, a wait makes about 30 checks before it gives up.
        /// </summary>
        private static readonly TimeSpan StateWaitLimit = TimeSpan.FromSeconds(60);
        private static readonly TimeSpan StatePollInterval = TimeSpan.FromSeconds(2);

        private readonly RemoteLinuxMachine _machine;
        private bool? _isSystemd;

        public LinuxServiceManager(RemoteLinuxMachine machine)
        {
            _machine = machine;
        }

        private bool IsSystemd
        {
            get
            {
                if (!_isSystemd.HasValue)
                {
                    // Systemd counts only when its runtime directory exists and systemctl is on
                    // the path. The answer, true or false, is kept for this instance.
                    _isSystemd = _machine.RunPlain("test -d /run/systemd/system && command -v systemctl").ExitCode == 0;
                }

                return _isSystemd.Value;
            }
        }

        /// <summary>
        /// On systemd, the unit-file listing must mention the name. When it does not, or on SysV,
        /// an init script in /etc/init.d also counts, so services with only a SysV script are found
        /// either way.
        /// </summary>
        public bool CheckIfServiceInstalled(string serviceName, bool waitForServiceWorkingSpace = true)
        {
            string quoted = RemoteLinuxMachine.Quote(serviceName);
            if (IsSystemd)
            {
                var result = _machine.RunPlain("systemctl list-unit-files --no-legend " + RemoteLinuxMachine.Quote(serviceName + ".service"));
                if (result.ExitCode == 0 && (result.ExitSignal ?? string.Empty).IndexOf(serviceName, StringComparison.Ordinal) >= 0)
                {
                    return true;
                }
            }

            return _machine.RunPlain("test -e /etc/init.d/" + quoted).ExitCode == 0;
        }

        /// <summary>
        /// Running means exit code 0 from systemctl is-active or from service status. The check
        /// goes through sudo when the user has it.
        /// </summary>
        public bool CheckIfServiceRunning(string serviceName, bool waitForServiceWorkingSpace = true)
        {
            string quoted = RemoteLinuxMachine.Quote(serviceName);
            string command = IsSystemd ? "systemctl is-active --quiet " + quoted : "service " + quoted + " status";
            return _machine.ExecuteCommand(command, ElevationRequestStrategy.PreferredIfPossible).ExitCode == 0;
        }

        /// <summary>
        /// The start command's result is returned unchanged by the wait, so a service that never
        /// comes up within the limit still returns exit code 0.
        /// </summary>
        public OperatingSystemCommandResult StartService(string serviceName, bool waitForServiceWorkingSpace = true)
        {
            var result = Run(serviceName, "start");
            if (waitForServiceWorkingSpace && result.ExitCode == 0)
            {
                WaitForState(serviceName, true);
            }

            return result;
        }

        public OperatingSystemCommandResult StopService(string serviceName, bool waitForServiceWorkingSpace = true)
        {
            var result = Run(serviceName, "stop");
            if (waitForServiceWorkingSpace && result.ExitCode == 0)
            {
                WaitForState(serviceName, false);
            }

            return result;
        }

        public OperatingSystemCommandResult RestartService(string serviceName, bool waitForServiceWorkingSpace = true)
        {
            var result = Run(serviceName, "restart");
            if (waitForServiceWorkingSpace && result.ExitCode == 0)
            {
                WaitForState(serviceName, true);
            }

            return result;
        }

        private OperatingSystemCommandResult Run(string serviceName, string action)
        {
            string quoted = RemoteLinuxMachine.Quote(serviceName);
            string command = IsSystemd ? "systemctl " + action + " " + quoted : "service " + quoted + " " + action;
            return _machine.ExecuteCommand(command, ElevationRequestStrategy.Elevated);
        }

        /// <summary>
        /// Returns when the state matches or the 60-second limit passes, and does not report which.
        /// </summary>
        private void WaitForState(string serviceName, bool running)
        {
            DateTime limit = DateTime.UtcNow + StateWaitLimit;
            while (CheckIfServiceRunning(serviceName) != running && DateTime.UtcNow < limit)
            {
                Thread.Sleep(StatePollInterval);
            }
        }
    }
}
