/*
 * Offers one entry point per export check, so callers can validate a target, credentials or an
 * agent's settings without knowing which storage or factory builds each validator. Most methods
 * fetch or create a validator and call Validate on it straight away, keeping no state between
 * calls. Checks chosen by their input go through a storage, while fixed checks come from a
 * factory. Two methods differ: GetHyperVCapabilities returns the target's capabilities instead of
 * validating, and the VMware network path method calls ValidatePathIsAccessible on a path
 * accessibility validator. Failures are whatever the chosen validator produces, as nothing here
 * catches or wraps them.
 */
using System;
using System.Collections.Generic;
using Replay.Common.Contracts.Cloud.Credentials;
using Replay.Common.Contracts.Metadata.System;
using Replay.Common.Contracts.Virtualization;
using Replay.Common.Contracts.Virtualization.Azure;
using Replay.Common.Contracts.Virtualization.HyperV;
using Replay.Common.Implementation.Utilities;
using Replay.Core.Contracts.Export;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Implementation.Export.Validation.CanStartExport;
using Replay.Core.Implementation.Export.Validation.EC2;
using Replay.Core.Implementation.Export.Validation.ExportingAgentRam;
using Replay.Core.Implementation.Export.Validation.ExportingCpuSettings;
using Replay.Core.Implementation.Export.Validation.ExportLocation;
using Replay.Core.Implementation.Export.Validation.HyperV;
using Replay.Core.Implementation.Export.Validation.LocationSupportLargeFiles;
using Replay.Core.Implementation.Export.Validation.MachineSettings;
using Replay.Core.Implementation.Export.Validation.SystemVolumeDiskLocation;
using Replay.Core.Implementation.Export.Validation.VirtualBox;
using Replay.Core.Implementation.Utilities.Storage;

namespace Replay.Core.Implementation.Export.Validation
{
    public class ExportValidationHelper : IExportValidationHelper
    {
        /// <summary>
        /// Storages choose a validator from the runtime type or content of their argument; the
        /// factories below build one fixed kind of validator per call.
        /// </summary>
        private readonly ILocationSupportLargeFilesValidatorStorage _locationSupportLargeFilesValidatorStorage;
        private readonly IExportingAgentRamValidatorStorage _exportingAgentRamValidatorStorage;
        private readonly IExportingAgentCpuSettingsValidatorStorage _exportingAgentCpuCountValidatorStorage;
        private readonly IExportLocationValidatorStorage _exportLocationValidatorStorage;
        private readonly IMachineSettingsValidatorStorage _machineSettingsValidatorStorage;
        private readonly ICanStartExportValidationFactory _canStartExportValidationFactory;
        private readonly IHyperVValidationFactory _hyperVValidationFactory;
        private readonly IPathAccessibilityValidatorFactory _pathAccessibilityValidatorFactory;
        private readonly IEC2ValidationFactory _ec2ValidationFactory;
        /// <summary>
        /// The VirtualBox factory also serves the remote Linux and Windows credential checks near
        /// the end of this class.
        /// </summary>
        private readonly IVirtualBoxValidationFactory _virtualBoxValidationFactory;
        private readonly ISystemVolumeDiskLocationValidationFactory _systemVolumeDiskLocationValidation;

        public ExportValidationHelper(
            ILocationSupportLargeFilesValidatorStorage locationSupportLargeFilesValidatorStorage,
            IExportingAgentRamValidatorStorage exportingAgentRamValidatorStorage,
            IExportingAgentCpuSettingsValidatorStorage exportingAgentCpuCountValidatorStorage,
            IExportLocationValidatorStorage exportLocationValidatorStorage,
            ICanStartExportValidationFactory canStartExportValidationFactory,
            IHyperVValidationFactory hyperVValidationFactory,
            IPathAccessibilityValidatorFactory pathAccessibilityValidatorFactory,
            IEC2ValidationFactory ec2ValidationFactory,
            IMachineSettingsValidatorStorage machineSettingsValidatorStorage,
            ISystemVolumeDiskLocationValidationFactory systemVolumeDiskLocationValidation,
            IVirtualBoxValidationFactory virtualBoxValidationFactory)
        {
            _locationSupportLargeFilesValidatorStorage = locationSupportLargeFilesValidatorStorage;
            _exportingAgentRamValidatorStorage = exportingAgentRamValidatorStorage;
            _exportingAgentCpuCountValidatorStorage = exportingAgentCpuCountValidatorStorage;
            _exportLocationValidatorStorage = exportLocationValidatorStorage;
            _canStartExportValidationFactory = canStartExportValidationFactory;
            _hyperVValidationFactory = hyperVValidationFactory;
            _pathAccessibilityValidatorFactory = pathAccessibilityValidatorFactory;
            _ec2ValidationFactory = ec2ValidationFactory;
            _machineSettingsValidatorStorage = machineSettingsValidatorStorage;
            _systemVolumeDiskLocationValidation = systemVolumeDiskLocationValidation;
            _virtualBoxValidationFactory = virtualBoxValidationFactory;
        }

        public void ValidateLocationSupportLargeFiles(VirtualMachineLocation virtualMachineLocation)
        {
            // The storage picks the large files validator from the runtime type of the location,
            // such as the VMware Workstation or Hyper-V one.
            var validator = _locationSupportLargeFilesValidatorStorage.GetValidator(virtualMachineLocation);
            validator.Validate();
        }

        public void ValidateExportingAgentRam(AgentExportConfiguration configuration)
        {
            // Uses the same RAM storage interface as
            // AgentExportConfiguratorValidationHelper.ValidateAgentRam, so both run the same kind
            // of check.
            var validator = _exportingAgentRamValidatorStorage.GetValidator(configuration);
            validator.Validate();
        }

        public void ValidateExportingAgentCpuCount(AgentExportConfiguration configuration)
        {
            var validator = _exportingAgentCpuCountValidatorStorage.GetValidator(configuration);
            validator.Validate();
        }

        public void ValidateExportLocation(VirtualMachineLocation virtualMachineLocation)
        {
            var validator = _exportLocationValidatorStorage.GetValidator(virtualMachineLocation);
            validator.Validate();
        }

        public void ValidateCanStartExport(Guid agentId, AgentExportConfiguration exportConfiguration, IEnumerable<string> recoveryPointIds, ExportJobPriority priority)
        {
            // All four inputs go to the factory at once, so the validator judges the agent,
            // configuration, chosen recovery points and priority together.
            var validator = _canStartExportValidationFactory.CreateCanStartExportValidator(agentId, exportConfiguration, recoveryPointIds, priority);
            validator.Validate();
        }

        public void ValidateHyperVRoleIsInstalled(HyperVCredential credentials)
        {
            // Each Hyper-V method asks the factory for a validator built from the credentials,
            // plus any extra argument, and runs it at once.
            var validator = _hyperVValidationFactory.CreateRoleIsInstalledValidator(credentials);
            validator.Validate();
        }

        public void ValidateHyperVServiceState(HyperVCredential credentials)
        {
            var validator = _hyperVValidationFactory.CreateServiceStateValidator(credentials);
            validator.Validate();
        }

        public void ValidateHyperVCredentials(HyperVCredential credentials)
        {
            var validator = _hyperVValidationFactory.CreateCredentialsValidator(credentials);
            validator.Validate();
        }

        public HyperVCapabilities GetHyperVCapabilities(HyperVCredential credentials)
        {
            var validator = _hyperVValidationFactory.CreateCapabilitiesValidator(credentials);
            // Returns data rather than validating: the capabilities validator is used only to
            // query what the Hyper-V target supports.
            return validator.GetTargetCapabilities();
        }

        public void ValidateHyperVDiskExists(HyperVCredential credentials, string path)
        {
            var validator = _hyperVValidationFactory.CreateDiskExistsValidator(credentials, path);
            validator.Validate();
        }

        public void ValidateHyperVUefiPartition(BiosType biosType, HyperVCredential credentials)
        {
            // The factory takes credentials first and BIOS type second, the reverse of this
            // method's own parameters.
            var validator = _hyperVValidationFactory.CreateHyperVUefiPartitionValidator(credentials, biosType);
            validator.Validate();
        }

        public void ValidateVirtualBoxUefiPartition(BiosType biosType, OperatingSystemFamily operatingSystemFamily)
        {
            // VirtualBox UEFI support is judged from the BIOS type and guest OS family alone, with
            // no location or credentials.
            var validator = _virtualBoxValidationFactory.CreateVirtualBoxUefiPartitionValidator(biosType, operatingSystemFamily);
            validator.Validate();
        }

        public void ValidateEC2Credentials(AmazonCredentials credentials)
        {
            var validator = _ec2ValidationFactory.GetCredentialsValidator(credentials);
            validator.Validate();
        }

        public void ValidateVMWareVirtualMachineNetworkPathAccessibility(
            VmwareWorkstationVirtualMachineLocation vmwareWorkstationVmLocation,
            bool ignoreMultipleConnections, bool requestWritePermissions)
        {
            // The Windows path validator is built from the user name and password stored in the
            // location. ignoreMultipleConnections goes only to that validator, while
            // requestWritePermissions goes to the accessibility check on FullTargetPath.
            var networkPathValidator = _pathAccessibilityValidatorFactory.CreateWindowsValidator(vmwareWorkstationVmLocation.UserName, vmwareWorkstationVmLocation.Password, ignoreMultipleConnections);
            networkPathValidator.ValidatePathIsAccessible(vmwareWorkstationVmLocation.FullTargetPath, requestWritePermissions);
        }

        public void ValidateMachineSettings(VirtualMachineLocation location, ICollection<IVolumeImage> volumeImages, Guid agentId)
        {
            // The storage takes one argument, so location, volume images and agent id are packed
            // into a three-item Tuple in that order.
            var validator = _machineSettingsValidatorStorage.GetValidator(new Tuple<VirtualMachineLocation, ICollection<IVolumeImage>, Guid>(location, volumeImages, agentId));
            validator.Validate();
        }

        public void ValidateSystemVolumeDiskLocation(RecoveryPointExportInfo recoveryPointExportInfo, Common.Contracts.Metadata.Storage.VolumesCollection agentVolumes)
        {
            // The validator is created and run in one expression. agentVolumes supplies every
            // volume with its disk numbers, and the export info supplies the selected volume ids.
            _systemVolumeDiskLocationValidation.CreateSystemVolumeDiskLocationValidator(agentVolumes, recoveryPointExportInfo).Validate();
        }

        public void ValidateRemoteLinuxMachineCredentials(LinuxCredential credential)
        {
            // Remote Linux credentials are checked by a validator from the VirtualBox factory.
            _virtualBoxValidationFactory.CreateCredentialsValidator(credential).Validate();
        }

        public void ValidateWindowsMachineCredentials(string path, string userName)
        {
            // This overload takes only a path and a user name, with no password.
            _virtualBoxValidationFactory.CreateCredentialsValidator(path, userName).Validate();
        }

        public void ValidateVirtualBoxInstalled(VirtualBoxVirtualMachineLocation location)
        {
            // Runs the same installed check that AgentExportValidationStorage combines with the
            // VirtualBox path check.
            _virtualBoxValidationFactory.CreateVirtualBoxInstalledValidator(location).Validate();
        }
    }
}
