/*
 * Hands out the VirtualBox export checks, each a new ValidatorBase built from the call's
 * arguments. Only the WMI factory and the virtual standby helper factory given at construction are
 * shared across calls.
 */
using System;
using Replay.Common.Contracts.Metadata.System;
using Replay.Common.Contracts.Virtualization;
using Replay.Common.Contracts.WmiApi;
using Replay.Core.Contracts.Validation;
using Replay.Core.Implementation.Export.Validation.VirtualStandbyLocation;

namespace Replay.Core.Implementation.Export.Validation.VirtualBox
{
    /// <summary>
    /// Creates the checks of an export to VirtualBox (on this machine, on a remote Windows or Linux machine).
    /// </summary>
    public class VirtualBoxValidationFactory : IVirtualBoxValidationFactory
    {
        private readonly IVirtualStandbyValidationHelperFactory _virtualStandbyValidationHelperFactory;
        private readonly IWmiWrapperFactory _wmiWrapperFactory;

        public VirtualBoxValidationFactory(IVirtualStandbyValidationHelperFactory virtualStandbyValidationHelperFactory, IWmiWrapperFactory wmiWrapperFactory)
        {
            _virtualStandbyValidationHelperFactory = virtualStandbyValidationHelperFactory;
            _wmiWrapperFactory = wmiWrapperFactory;
        }

        /// <summary>
        /// This overload, taking a LinuxCredential, builds the SSH login check for a remote Linux
        /// target.
        /// </summary>
        public ValidatorBase CreateCredentialsValidator(LinuxCredential linuxCredential)
        {
            return new VirtualBoxLinuxCredentialsValidator(linuxCredential);
        }

        /// <summary>
        /// This overload, taking a path and user name, builds the Windows credentials check. No
        /// password is passed to it.
        /// </summary>
        public ValidatorBase CreateCredentialsValidator(string path, string userName)
        {
            return new VirtualBoxWindowsCredentialsValidator(path, userName);
        }

        public ValidatorBase CreateVirtualBoxInstalledValidator(VirtualBoxVirtualMachineLocation location)
        {
            // The WMI factory is passed along because a remote Windows location is checked through
            // WMI.
            return new VirtualBoxInstalledValidator(location, _wmiWrapperFactory);
        }

        public ValidatorBase CreateVirtualMachinePathValidator(VirtualMachineLocation location, Guid agentId)
        {
            // Each call asks the helper factory for a new standby helper, so path validators share
            // no helper instance.
            return new VirtualBoxVirtualMachinePathValidator(_virtualStandbyValidationHelperFactory.CreateVirtualStandbyValidator(), location, agentId);
        }

        public ValidatorBase CreateVirtualBoxUefiPartitionValidator(BiosType biosType, OperatingSystemFamily operatingSystemFamily)
        {
            return new VirtualBoxUefiPartitionValidator(biosType, operatingSystemFamily);
        }
    }
}
