/*
 * Gathers export pre-checks into one contract, where every method except GetHyperVCapabilities
 * returns void. The checks cover large-file support and reachability of the target location, the
 * exporting agent's RAM and CPU count, and whether the export can start. Further checks cover the
 * Hyper-V role, service, credentials, disks and UEFI, EC2 credentials, Linux and Windows machine
 * credentials, the VMware network path, VirtualBox installation and UEFI, machine settings for an
 * agent's volume images, and where the system volume's disk sits among the agent's volumes.
 */
using System;
using System.Collections.Generic;
using Replay.Common.Contracts.Cloud.Credentials;
using Replay.Common.Contracts.Metadata.Storage;
using Replay.Common.Contracts.Metadata.System;
using Replay.Common.Contracts.Virtualization;
using Replay.Common.Contracts.Virtualization.HyperV;
using Replay.Core.Contracts.Export;
using Replay.Core.Contracts.RecoveryPoints;

namespace Replay.Core.Implementation.Export.Validation
{
	public interface IExportValidationHelper
	{
		void ValidateLocationSupportLargeFiles(VirtualMachineLocation virtualMachineLocation);

		void ValidateExportingAgentRam(AgentExportConfiguration configuration);

		void ValidateExportingAgentCpuCount(AgentExportConfiguration configuration);

		void ValidateExportLocation(VirtualMachineLocation virtualMachineLocation);

		/// <summary>
		/// Takes the same four arguments, in the same order, as
		/// ICanStartExportValidationFactory.CreateCanStartExportValidator.
		/// </summary>
		void ValidateCanStartExport(Guid agentId, AgentExportConfiguration exportConfiguration, IEnumerable<string> recoveryPointIds, ExportJobPriority priority);

		void ValidateHyperVRoleIsInstalled(HyperVCredential credentials);

		void ValidateHyperVServiceState(HyperVCredential credentials);

		void ValidateHyperVCredentials(HyperVCredential credentials);

		HyperVCapabilities GetHyperVCapabilities(HyperVCredential credentials);

		void ValidateHyperVDiskExists(HyperVCredential credentials, string path);

		/// <summary>
		/// Takes biosType first and the credential second, which is the reverse of the parameter
		/// order in IHyperVValidationFactory.CreateHyperVUefiPartitionValidator.
		/// </summary>
		void ValidateHyperVUefiPartition(BiosType biosType, HyperVCredential credentials);

		void ValidateEC2Credentials(AmazonCredentials credentials);

		/// <summary>
		/// The two flags set whether multiple connections are ignored and whether write permission
		/// is requested while the VMware Workstation network path is checked.
		/// </summary>
		void ValidateVMWareVirtualMachineNetworkPathAccessibility(VmwareWorkstationVirtualMachineLocation vmwareWorkstationVmLocation, bool ignoreMultipleConnections, bool requestWritePermissions);

		void ValidateMachineSettings(VirtualMachineLocation location, ICollection<IVolumeImage> volumeImages, Guid agentId);

		void ValidateSystemVolumeDiskLocation(RecoveryPointExportInfo recoveryPointExportInfo, VolumesCollection agentVolumes);

		void ValidateRemoteLinuxMachineCredentials(LinuxCredential credential);

		/// <summary>
		/// Takes a path and a user name but no password, the same inputs as the string overload of
		/// IVirtualBoxValidationFactory.CreateCredentialsValidator; the LinuxCredential check above
		/// matches that method's other overload.
		/// </summary>
		void ValidateWindowsMachineCredentials(string path, string userName);

		void ValidateVirtualBoxInstalled(VirtualBoxVirtualMachineLocation location);

		void ValidateVirtualBoxUefiPartition(BiosType biosType, OperatingSystemFamily operatingSystemFamily);
	}
}
