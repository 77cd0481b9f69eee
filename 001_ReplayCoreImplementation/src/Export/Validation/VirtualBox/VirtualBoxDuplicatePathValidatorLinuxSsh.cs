/*
 * Works only for remote Linux locations that have a path. It builds the machine folder, opens an
 * SSH session from the location's connection fields, and runs find in that folder only when the
 * folder exists. Non-empty output throws InvalidVMLocationException. Any other location, an empty
 * path, a missing folder, or a failing command lets the check pass on to base.Validate.
 */
using System.Globalization;
using Replay.Common.Contracts.Virtualization;
using Replay.Common.SSHClient;
using Replay.Core.Contracts.Export;
using Replay.Core.Contracts.Validation;

namespace Replay.Core.Implementation.Export.Validation.VirtualBox
{
    /// <summary>
    /// Refuses an export to VirtualBox on a remote Linux machine when the folder of the machine (&lt;path&gt;/&lt;name&gt;)
    /// already holds VirtualBox files (*.vbox, *.vhd), looked up over SSH with the location's credentials.
    /// </summary>
    public class VirtualBoxDuplicatePathValidatorLinuxSsh : ValidatorBase
    {
        private readonly VirtualBoxRemoteLinuxVirtualMachineLocation _location;

        public VirtualBoxDuplicatePathValidatorLinuxSsh(VirtualBoxVirtualMachineLocation location)
        {
            // The cast yields null for local or remote Windows locations, which turns Validate
            // into a no-op apart from base.Validate.
            _location = location as VirtualBoxRemoteLinuxVirtualMachineLocation;
        }

        public override void Validate()
        {
            if (_location != null && !string.IsNullOrEmpty(_location.Path))
            {
                // Example: Path "/vms/" and Name "web" give "/vms/web"; without a Name the path
                // itself is searched.
                string folder = string.IsNullOrEmpty(_location.Name) ? _location.Path : _location.Path.TrimEnd('/') + "/" + _location.Name;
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
                    if (linuxMachine.DirectoryExists(folder))
                    {
                        // Single-quoting keeps spaces and shell characters literal. An embedded
                        // quote becomes '\'' (close, escaped quote, reopen), so a'b turns into
                        // 'a'\''b'.
                        string quoted = "'" + folder.Replace("'", "'\\''") + "'";
                        var result = linuxMachine.ExecuteCommand(string.Format(CultureInfo.InvariantCulture, "find {0} -maxdepth 1 -type f \\( -name '*.vbox' -o -name '*.vhd' \\)", quoted));
                        // The command's output is read from ExitSignal; a non-zero exit code is
                        // treated as "nothing found" rather than as an error.
                        if (result.ExitCode == 0 && !string.IsNullOrWhiteSpace(result.ExitSignal))
                        {
                            throw new InvalidVMLocationException(ExportLocalization.VirtualBoxFilesFoundInTargetLocation);
                        }
                    }
                }
            }

            base.Validate();
        }
    }
}
