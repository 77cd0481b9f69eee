using System;
using System.Globalization;
using System.IO;
using Replay.Common.Contracts.Virtualization;
using Replay.Common.Contracts.WmiApi;
using Replay.Common.SSHClient;
using Replay.Core.Contracts.Export;
using Replay.Core.Contracts.Validation;
using Replay.Localization.Base.Contracts;

namespace Replay.Core.Implementation.Export.Validation.VirtualBox
{
    /// <summary>
    /// Checks that VirtualBox is installed where an export to VirtualBox creates the machine: on this machine (its
    /// VBoxManage.exe), on a remote Windows machine (VBoxManage.exe in its default folder, through WMI with the location's credentials),
    /// or on a remote Linux machine (VBoxManage over SSH, at least <see cref="MinimumSupportedVersion"/>).
    /// </summary>
    public class VirtualBoxInstalledValidator : ValidatorBase
    {
        /// <summary>The oldest VirtualBox that an export to a remote Linux machine supports.</summary>
        public static readonly Version MinimumSupportedVersion = new Version(5, 0);

        private const string VBoxManageFileName = "VBoxManage.exe";

        private readonly VirtualBoxVirtualMachineLocation _location;
        private readonly IWmiWrapperFactory _wmiWrapperFactory;

        public VirtualBoxInstalledValidator(VirtualBoxVirtualMachineLocation location, IWmiWrapperFactory wmiWrapperFactory)
        {
            _location = location;
            _wmiWrapperFactory = wmiWrapperFactory;
        }

        public override void Validate()
        {
            var linuxLocation = _location as VirtualBoxRemoteLinuxVirtualMachineLocation;
            var windowsLocation = _location as VirtualBoxRemoteWindowsVirtualMachineLocation;
            if (linuxLocation != null)
            {
                ValidateOnLinux(linuxLocation);
            }
            else if (windowsLocation != null)
            {
                ValidateOnRemoteWindows(windowsLocation);
            }
            else if (!IsInstalledLocally())
            {
                throw new ExportException(ExportLocalization.VirtualBoxIsNotInstalledOnLocalMachine);
            }

            base.Validate();
        }

        private static bool IsInstalledLocally()
        {
            foreach (var folder in new[]
            {
                Environment.GetEnvironmentVariable("VBOX_MSI_INSTALL_PATH"),
                Environment.GetEnvironmentVariable("VBOX_INSTALL_PATH"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Oracle", "VirtualBox")
            })
            {
                if (!string.IsNullOrEmpty(folder) && File.Exists(Path.Combine(folder, VBoxManageFileName)))
                {
                    return true;
                }
            }

            return false;
        }

        private void ValidateOnRemoteWindows(VirtualBoxRemoteWindowsVirtualMachineLocation location)
        {
            // The machine is the host of the share the machine is exported to (\\host\share\...).
            string path = location.Path ?? string.Empty;
            string host = path.StartsWith(@"\\", StringComparison.Ordinal) ? path.Substring(2).Split('\\')[0] : null;
            if (string.IsNullOrEmpty(host))
            {
                throw new ExportException(ExportLocalization.VirtualBoxIsNotInstalledOnRemoteMachine);
            }

            var wmi = _wmiWrapperFactory.Create(host, location.UserName, location.Password, true);
            // The default install folder of VirtualBox (a lookup by drive and folder, not a search of the disk).
            const string Query = "SELECT Name FROM CIM_DataFile WHERE Drive = 'C:' AND Path = '\\\\Program Files\\\\Oracle\\\\VirtualBox\\\\' AND FileName = 'VBoxManage' AND Extension = 'exe'";
            if (!wmi.IsAnyObject(Query, false))
            {
                throw new ExportException(ExportLocalization.VirtualBoxIsNotInstalledOnRemoteMachine);
            }
        }

        private static void ValidateOnLinux(VirtualBoxRemoteLinuxVirtualMachineLocation location)
        {
            var parameters = new SshSessionParameters
            {
                Host = location.Host,
                Port = location.Port,
                Timeout = location.Timeout,
                UserName = location.UserName,
                Password = location.Password
            };

            using (var linuxMachine = new RemoteLinuxMachine(parameters, SshChannelType.Shell, ElevationRequestStrategy.ElevateOnPermissionsError))
            {
                var result = linuxMachine.ExecuteCommand("VBoxManage --version");
                Version installed;
                if (result.ExitCode != 0 || !TryParseVersion(result.ExitSignal, out installed))
                {
                    throw new ExportException(ExportLocalization.VirtualBoxIsNotInstalledOnRemoteMachine);
                }

                if (installed < MinimumSupportedVersion)
                {
                    throw new ExportException(SafeFormatter.Format(ExportLocalization.Culture, ExportLocalization.VirtualBoxVersionNotSupported, installed, MinimumSupportedVersion));
                }
            }
        }

        /// <summary>
        /// VBoxManage tells its version as "6.1.38r153438" (or "6.1.38_Ubuntur..."): the numbers before the first letter
        /// or underscore.
        /// </summary>
        private static bool TryParseVersion(string text, out Version version)
        {
            string value = (text ?? string.Empty).Trim();
            int end = 0;
            while (end < value.Length && (char.IsDigit(value[end]) || value[end] == '.'))
            {
                end++;
            }

            return Version.TryParse(value.Substring(0, end).TrimEnd('.'), out version);
        }
    }
}
