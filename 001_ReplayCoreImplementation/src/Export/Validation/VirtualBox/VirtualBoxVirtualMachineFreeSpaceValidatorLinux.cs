/*
 * Supplies the Linux-specific pieces of the free space check: the single target path, the size of
 * a machine of the same name already there, and the text shown for the target. The base class uses
 * them together with the volume images and the free space retriever. Sizes come from one find
 * command over SSH; the session is opened only when the location is remote Linux and has a machine
 * name.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Replay.Common.Contracts.Virtualization;
using Replay.Common.SSHClient;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Implementation.Utilities.Storage;

namespace Replay.Core.Implementation.Export.Validation.VirtualBox
{
    /// <summary>
    /// The free space check of an export to VirtualBox on a remote Linux machine: the target path must hold the machine's
    /// disks; the disks of a machine of the same name already there (files of &lt;path&gt;/&lt;name&gt; matching the disk
    /// pattern, e.g. "*.vhd") are replaced, so their size counts as free. Sizes are read over SSH.
    /// </summary>
    public class VirtualBoxVirtualMachineFreeSpaceValidatorLinux : VirtualMachineFreeSpaceValidatorBase
    {
        private readonly VirtualBoxVirtualMachineLocation _location;
        private readonly string _diskFilePattern;

        public VirtualBoxVirtualMachineFreeSpaceValidatorLinux(IEnumerable<IVolumeImage> volumeImages, IFreeSpaceRetriever freeSpaceRetriever, VirtualBoxVirtualMachineLocation location, string diskFilePattern)
            : base(volumeImages, freeSpaceRetriever)
        {
            _location = location;
            _diskFilePattern = diskFilePattern;
        }

        /// <summary>
        /// Only the location's Path is checked; the disks are assumed to land on that one target.
        /// </summary>
        protected override IEnumerable<string> TargetPaths
        {
            get { return new[] { _location.Path }; }
        }

        protected override ulong GetVirtualMachineCurrentSize(string targetPath)
        {
            var linuxLocation = _location as VirtualBoxRemoteLinuxVirtualMachineLocation;
            // Non-Linux locations and unnamed machines count nothing as replaceable, so all disk
            // space must be free.
            if (linuxLocation == null || string.IsNullOrEmpty(_location.Name))
            {
                return 0;
            }

            // Example: targetPath "/vms/" and Name "web" give "/vms/web"; a null target gives
            // "/web".
            string machineFolder = (targetPath ?? string.Empty).TrimEnd('/') + "/" + _location.Name;
            var parameters = new SshSessionParameters
            {
                Host = linuxLocation.Host,
                Port = linuxLocation.Port,
                Timeout = linuxLocation.Timeout,
                UserName = linuxLocation.UserName,
                Password = linuxLocation.Password
            };

            using (var linuxMachine = new RemoteLinuxMachine(parameters, SshChannelType.Shell, ElevationRequestStrategy.ElevateOnPermissionsError))
            {
                if (!linuxMachine.DirectoryExists(machineFolder))
                {
                    // A missing folder means no earlier machine, so 0 bytes are replaced.
                    return 0;
                }

                // The pattern is quoted so the remote shell does not expand it. -printf writes one
                // file size in bytes per line, and -maxdepth 1 keeps subfolders out.
                var result = linuxMachine.ExecuteCommand("find " + Quote(machineFolder) + " -maxdepth 1 -type f -name " + Quote(_diskFilePattern) + " -printf '%s\\n'");
                if (result.ExitCode != 0)
                {
                    // A failed command is thrown as an error rather than read as 0, since 0 would
                    // overstate how much space is needed.
                    throw new InvalidOperationException(string.Format(CultureInfo.InvariantCulture, "Cannot read the disks of '{0}' on {1}: {2}", machineFolder, linuxLocation.Host, result.ErrorMessage));
                }

                // Example: output "1048576\n2097152\n" sums to 3145728 bytes; empty output gives
                // 0.
                return (result.ExitSignal ?? string.Empty)
                    .Split(new[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(line => ulong.Parse(line.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture))
                    .Aggregate(0UL, (size, fileSize) => size + fileSize);
            }
        }

        protected override string GetUserFriendlyTargetPath(string targetPath)
        {
            // The location's own text is shown rather than the raw path, so messages name the
            // target as the user set it.
            return _location.ToString();
        }

        private static string Quote(string value)
        {
            // Closes the quote, adds an escaped quote and reopens, so a'b becomes 'a'\''b'.
            return "'" + value.Replace("'", "'\\''") + "'";
        }
    }
}
