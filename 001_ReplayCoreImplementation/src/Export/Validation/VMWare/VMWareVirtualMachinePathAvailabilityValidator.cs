using System.Globalization;
using Replay.Core.Contracts.Export;
using Replay.Core.Contracts.Validation;
using Replay.Localization.Base.Contracts;
using System.IO;

namespace Replay.Core.Implementation.Export.Validation.VMWare
{
    /// <summary>
    /// Validates if VM with the same path already exists.
    /// </summary>
    public class VMWareVirtualMachinePathAvailabilityValidator : ValidatorBase
    {
        // According to VMware Player 4 help the maximum size of paths are 248 characters.
        // It looks the maximum full path we can provide to VMWare 
        // can be calculated like 248 - <vmdk file name lenght> - <.vmdk> 
        // It looks like 248 - 34 (SqlSever14 file length) - 5 = 209 So 200 is enough.
        private const int MaximumPathLengthLimitation = 200;
        /// <summary>
        /// The last path segment names the .vmx file. For example, "D:\VMs\Web01" is checked as
        /// "D:\VMs\Web01\Web01.vmx". A path with no backslash is used whole as the name.
        /// </summary>
        private readonly string _path;

        public VMWareVirtualMachinePathAvailabilityValidator(string path)
        {
            _path = path;
        }

        public override void Validate()
        {
            int begin = _path.LastIndexOf('\\');
            string machineName = _path.Substring(begin + 1);
            string virtualMachinePath = Path.Combine(_path,
                                                     string.Format(CultureInfo.InvariantCulture, "{0}.vmx", machineName));
            
            FileInfo file = new FileInfo(virtualMachinePath);
            if (file.Exists)
            {
                string message = SafeFormatter.Format(
                    ExportLocalization.Culture,
                    ExportLocalization.LocationAlreadyExists,
                    virtualMachinePath);
                throw new InvalidVMLocationException(message);
            }

            // The limit applies to the full .vmx path, not just the folder. The existing-file
            // check runs first, so an existing machine is reported even when its path is also too
            // long.
            if (virtualMachinePath.Length > MaximumPathLengthLimitation)
            {
                string pathIsTooLong = SafeFormatter.Format(ExportLocalization.Culture,
                                                            ExportLocalization.PathIsTooLong,
                                                            virtualMachinePath);
                throw new PathTooLongException(pathIsTooLong);
            }
        }
    }
}
