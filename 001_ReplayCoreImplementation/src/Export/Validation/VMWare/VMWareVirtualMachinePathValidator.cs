/*
 * Checks a VMware export path in this order: it must not be empty, must be at most
 * VirtualMachinePathMaxLength characters, must pass the virtual standby helper for the agent, must
 * be rooted and parseable as a Uri, and, for non-UNC paths, must have no invalid file-name
 * characters in any segment. Each failed rule throws ExportException, except the standby check,
 * which is handled by the helper.
 */
using System;
using System.IO;
using System.Linq;
using Replay.Core.Contracts.Export;
using Replay.Core.Contracts.Validation;
using Replay.Core.Implementation.Export.Validation.VirtualStandbyLocation;
using Replay.Localization.Base.Contracts;

namespace Replay.Core.Implementation.Export.Validation.VMWare
{
    public class VMWareVirtualMachinePathValidator : ValidatorBase
    {
        /// <summary>
        /// A 201-character path fails this limit, while a path of exactly 200 characters passes.
        /// </summary>
        public const int VirtualMachinePathMaxLength = 200;

        private readonly string _path;
        private readonly Guid _agentId;

        private readonly IVirtualStandbyValidationHelper _virtualStandbyValidationHelper;

        public VMWareVirtualMachinePathValidator(IVirtualStandbyValidationHelper virtualStandbyValidationHelper, string path, Guid agentId)
        {
            _virtualStandbyValidationHelper = virtualStandbyValidationHelper;
            _path = path;
            _agentId = agentId;
        }

        public override void Validate()
        {
            if (string.IsNullOrEmpty(_path))
            {
                throw new ExportException(ExportLocalization.ExportLocationPathIsEmpty);
            }
            if (_path.Length > VirtualMachinePathMaxLength)
            {
                throw new ExportException(SafeFormatter.Format(ExportLocalization.Culture, ExportLocalization.VirtualMachinePathIsTooLong, _path));
            }

            _virtualStandbyValidationHelper.ValidateVirtualStandbyLocation(_path, _agentId);
            // Relative paths fail IsPathRooted. Strings that Uri cannot parse throw, and the
            // exception is caught; both cases leave isValid false.
            Uri path = null;
            bool isValid = true;

            try
            {
                isValid = Path.IsPathRooted(_path);
                path = new Uri(_path);
            }
            catch (ArgumentException)
            {
                isValid = false;
            }
            catch (UriFormatException)
            {
                isValid = false;
            }

            // isValid is tested first, so path.IsUnc is never read when the Uri constructor threw
            // and path is still null.
            if (isValid && !path.IsUnc)
            {
                var invalidChars = Path.GetInvalidFileNameChars();
                // Example: C:\VMs\a|b drops the root C:\ and splits into VMs and a|b. On Windows
                // '|' is an invalid file-name character, so the path is rejected.
                string fileAndDirectoryNames = _path.Remove(0, Path.GetPathRoot(_path).Length);
                if (fileAndDirectoryNames.Split(new [] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar })
                    .Any(dir => dir.Any(ch => invalidChars.Contains(ch))))
                {
                    isValid = false;
                }
            }

            if (!isValid)
            {
                throw new ExportException(SafeFormatter.Format(ExportLocalization.Culture, ExportLocalization.VirtualMachinePathIsInvalid, _path));
            }
        }
    }
}
