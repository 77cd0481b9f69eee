using Replay.Common.Contracts.Virtualization;
using Replay.Common.SSHClient;
using Replay.Core.Contracts.Export;
using Replay.Core.Contracts.Validation;
using Replay.Localization.Base.Contracts;

namespace Replay.Core.Implementation.Export.Validation.VirtualBox
{
    /// <summary>
    /// Refuses an export to VirtualBox on a remote Linux machine when a machine of the same name is already there (its
    /// settings file &lt;path&gt;/&lt;name&gt;/&lt;name&gt;.vbox exists), looked up over SSH with the location's credentials.
    /// </summary>
    public class VirtualBoxDuplicatePathValidatorLinuxSsh : ValidatorBase
    {
        private const string SettingsFileExtension = ".vbox";

        private readonly VirtualBoxRemoteLinuxVirtualMachineLocation _location;

        public VirtualBoxDuplicatePathValidatorLinuxSsh(VirtualBoxVirtualMachineLocation location)
        {
            _location = location as VirtualBoxRemoteLinuxVirtualMachineLocation;
        }

        public override void Validate()
        {
            if (_location != null && !string.IsNullOrEmpty(_location.Name))
            {
                string settingsFile = (_location.Path ?? string.Empty).TrimEnd('/') + "/" + _location.Name + "/" + _location.Name + SettingsFileExtension;
                var parameters = new SshSessionParameters
                {
                    Host = _location.Host,
                    Port = _location.Port,
                    Timeout = _location.Timeout,
                    UserName = _location.UserName,
                    Password = _location.Password
                };

                using (var linuxMachine = new RemoteLinuxMachine(parameters, SshChannelType.Shell, ElevationRequestStrategy.ElevateOnPermissionsError))
                {
                    if (linuxMachine.FileExists(settingsFile))
                    {
                        throw new InvalidVMLocationException(SafeFormatter.Format(ExportLocalization.Culture, ExportLocalization.SameNameVirtualMachineAlreadyExists, _location.Name, settingsFile));
                    }
                }
            }

            base.Validate();
        }
    }
}
