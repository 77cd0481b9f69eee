/*
 * Manages data disks for a virtual appliance that runs as a Hyper-V virtual machine, using the
 * hypervisor account from the account information provider. Creating and deleting disks goes
 * through a WMI virtual machine object attached by the appliance's BIOS serial number. Listing
 * disks and reading free space go through a remote Hyper-V agent that is created and disposed on
 * each call. The BIOS serial number also serves as the disk group identifier: it is written into
 * each new VHDX's metadata and sent when storage locations are searched. Disk numbers are found by
 * matching the VHDX identifier against the local storage metadata.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Replay.Common.Contracts.Appliance;
using Replay.Common.Contracts.Appliance.Virtual;
using Replay.Common.Contracts.Appliance.Virtual.HypervisorCredentials;
using Replay.Common.Contracts.Appliance.Virtual.Provisioning;
using Replay.Common.Contracts.Appliance.Virtual.StorageLocations;
using Replay.Common.Contracts.Appliance.Virtual.StorageMetadata;
using Replay.Common.Contracts.Storage;
using Replay.Common.Contracts.Virtualization;
using Replay.Common.Contracts.Virtualization.HyperV;
using Replay.Common.Implementation.Appliance.Virtual;
using Replay.Common.Implementation.Virtualization.HyperV;
using Replay.Common.Implementation.Virtualization.HyperV.HyperVAgent;
using Replay.Common.Implementation.Virtualization.Vmdk;
using Replay.Core.Contracts.Appliance.Virtual;
using Replay.Core.Contracts.Metadata.Cache;

namespace Replay.Core.Implementation.Appliance.Virtual.HyperV
{
    internal sealed class HyperVVirtualAppliance : VirtualApplianceBase
    {
        public HyperVVirtualAppliance(
            IHyperVWmiVirtualMachineFactory hyperVWmiVirtualMachineFactory,
            IMetadataCacheService metadataCacheService,
            IHypervisorAccountInformationProvider accountInformationProvider,
            IVirtualApplianceIdentifierProviderFactory virtualApplianceIdentifierProviderFactory,
            IRemoteHyperVAgentFactory remoteHyperVAgentFactory,
            IMsftStorageMetadataService storageMetadataService,
            CancellationToken shutdownCancellationToken
            )
            : base(virtualApplianceIdentifierProviderFactory, accountInformationProvider, storageMetadataService, shutdownCancellationToken)
        {
            _hyperVWmiVirtualMachineFactory = hyperVWmiVirtualMachineFactory;
            _metadataCacheService = metadataCacheService;
            _remoteHyperVAgentFactory = remoteHyperVAgentFactory;
        }

        public override ulong ApplianceDiskSizeLimitInBytes => 70368744177664ul;

        /// <summary>
        /// Creates a VHDX on the hypervisor, tags it with the group id and attaches it to the SCSI
        /// controller. It then returns a descriptor marked Attached, whose OS disk number is looked
        /// up only after the VM connection has been disposed.
        /// </summary>
        public override VirtualApplianceDiskDescriptorBase AddDisk(VirtualApplianceVirtualDiskCreationParameters parameters)
        {
            var vhdxDiskId = Guid.Empty;
            var vhdxFileFullPath = string.Empty;
            var vhdxFileName = GenerateVirtualDiskName(parameters.DiskName, ".vhdx");
            var virtualMachineRootFolder = string.Empty;
            using (var vmInstance = ConnectToApplianceVirtualMachine(false))
            {
                var location =
                    GetVirtualApplianceStorageLocation<HyperVApplianceStorageLocation>(parameters.StorageLocationId);
                // A configured storage location with a non-empty folder wins; otherwise the VM's
                // own location is used, or an empty string if that is null.
                var destination = location != null && !String.IsNullOrEmpty(location.FolderPath)
                    ? location.FolderPath
                    : vmInstance.VirtualMachineLocation ?? string.Empty;
                if (!String.IsNullOrEmpty(destination))
                {
                    // A destination with an extension is treated as a file path, so its directory
                    // is used: C:\VMs\App\vm.vmcx gives C:\VMs\App, while C:\VMs\App is kept as it
                    // is.
                    virtualMachineRootFolder = Path.HasExtension(destination)
                        ? Path.GetDirectoryName(destination)
                        : destination;
                }
                // When no destination was found, the folder stays empty, no folder is created and
                // the VHDX path below is just the file name.
                CreateDirectoryIfNeeded(virtualMachineRootFolder);
                vhdxFileFullPath = Path.Combine(virtualMachineRootFolder, vhdxFileName);
                using (var vhdxDisk = vmInstance.CreateVirtualDisk(vhdxFileFullPath, parameters.DiskSize, DefaultBytesPerSector, false))
                {
                    vhdxDiskId = vhdxDisk.Id;
                    // The BIOS serial number stored under VirtualApplianceGroupId is the same
                    // value later sent as DiskGroupId when disks in storage locations are
                    // searched.
                    vhdxDisk.WriteCustomMetadata(VirtualDiskTarget.Any, "VirtualApplianceGroupId",
                        BiosSerialNumber,
                        VirtualDiskCustomMetadataLocation.Descriptor);
                }
                vmInstance.AttachVirtualDisk(vhdxFileFullPath, VirtualMachineStorageController.Scsi);
            }
            // Runs after the using block has ended and the disk is attached; had the id stayed
            // Guid.Empty, the result would be uint.MaxValue.
            var diskNumber = GetOsDiskNumberByVhdxDiskId(vhdxDiskId);
            var vhdxDiskDescriptor = new HyperVVirtualApplianceDiskDescriptor(vhdxFileFullPath)
            {
                DiskNumber = diskNumber,
                Capacity = parameters.DiskSize,
                DiskGroupId = BiosSerialNumber,
                DiskState = VirtualApplianceDiskState.Attached
            };
            return vhdxDiskDescriptor;
        }

        public override void DeleteDisk(VirtualApplianceDiskDescriptorBase virtualApplianceDiskDescriptorBase)
        {
            // The cast throws InvalidCastException for a descriptor of any other type.
            var hyperVVirtualApplianceDiskDescriptor = (HyperVVirtualApplianceDiskDescriptor)virtualApplianceDiskDescriptorBase;
            using (var vmInstance = ConnectToApplianceVirtualMachine(false))
            {
                var diskFile = Path.Combine(hyperVVirtualApplianceDiskDescriptor.FullPath, hyperVVirtualApplianceDiskDescriptor.Name);
                // The disk is detached from the VM before its file is deleted, so the file is no
                // longer attached when it is removed.
                vmInstance.DetachVirtualDisk(diskFile, true);
                vmInstance.DeleteVirtualDiskFile(diskFile, true);
            }
        }
        
        /// <summary>
        /// Each call opens a new remote agent session with the account credentials and the core
        /// version. It attaches to the appliance VM by BIOS serial number, then asks the agent for
        /// its disks; the agent is disposed on return.
        /// </summary>
        public override VirtualApplianceDiskDescriptorCollection GetDisksAttachedToVirtualAppliance()
        {
            var hyperVAccountInformation = GetHypervisorAccountInformation<HyperVAccountInformation>();
            var coreMetadata = _metadataCacheService.GetCoreMetadata();
            using (var remoteAgent = _remoteHyperVAgentFactory.Create(hyperVAccountInformation.HyperVServerAddress,
                    hyperVAccountInformation.UserName,
                    hyperVAccountInformation.Password,
                    hyperVAccountInformation.Port,
                    coreMetadata.Version, false, false))
            {
                var remoteHyperVVirtualMachineResponse = remoteAgent.AttachToExistingVirtualMachine(BiosSerialNumber, new HyperVExtendedParameters(), ShutdownCancellationToken);
                Logger.Trace("Attached to virtual appliance machine instance. Session identifier: {0}", remoteHyperVVirtualMachineResponse.SessionId);
                return remoteAgent.GetDisksAttachedToVirtualAppliance(ShutdownCancellationToken);
            }
        }

        public override VirtualApplianceDiskDescriptorCollection GetDisksInVirtualApplianceStorageLocations()
        {
            var hyperVAccountInformation = GetHypervisorAccountInformation<HyperVAccountInformation>();
            var coreMetadata = _metadataCacheService.GetCoreMetadata();
            var msftDisksSummary = MsftStorageMetadataService.GetMsftDisksSummary();
            var request = new VirtualApplianceDisksInStorageLocationsRequest
            {
                StorageLocations = AccountInformationProvider.GetAvailableStorageLocations(),
                DiskGroupId = BiosSerialNumber,
                OperatingSystemDiskCommonIdentifier = msftDisksSummary.Single(d => d.IsSystem).UniqueId
            };
            using (var remoteAgent = _remoteHyperVAgentFactory.Create(hyperVAccountInformation.HyperVServerAddress,
                    hyperVAccountInformation.UserName,
                    hyperVAccountInformation.Password,
                    hyperVAccountInformation.Port,
                    coreMetadata.Version, false, false))
            {
                return remoteAgent.GetDisksInVirtualApplianceStorageLocations(request, ShutdownCancellationToken);
            }
        }

        /// <summary>
        /// Asks the remote agent for the free space of the location's folder; the cast requires a
        /// Hyper-V storage location.
        /// </summary>
        public override ulong GetFreeSpace(VirtualApplianceStorageLocationBase storageLocation)
        {
            var hyperVApplianceStorageLocation = (HyperVApplianceStorageLocation)storageLocation;
            var hyperVAccountInformation = GetHypervisorAccountInformation<HyperVAccountInformation>();
            var coreMetadata = _metadataCacheService.GetCoreMetadata();
            using (var remoteAgent = _remoteHyperVAgentFactory.Create(hyperVAccountInformation.HyperVServerAddress,
                    hyperVAccountInformation.UserName,
                    hyperVAccountInformation.Password,
                    hyperVAccountInformation.Port,
                    coreMetadata.Version, false, false))
            {
                return remoteAgent.GetFreeSpace(hyperVApplianceStorageLocation.FolderPath, ShutdownCancellationToken);
            }
        }

        protected override VirtualApplianceStorageLocationBase GetDefaultStorageLocationInternal()
        {
            // The OS disk is the first disk whose name starts with "OS.", ignoring case; a match
            // that is not a Hyper-V descriptor also counts as not found.
            var disksAttachedToVirtualAppliance = GetDisksAttachedToVirtualAppliance();
            var osDiskDescriptor =
            disksAttachedToVirtualAppliance
                .FirstOrDefault(d => d.Name.StartsWith("OS.", StringComparison.OrdinalIgnoreCase))
                    as HyperVVirtualApplianceDiskDescriptor;
            if (osDiskDescriptor == null)
            {
                Logger.Trace("Cannot find the default storage location: failed to locate operating system disk");
                return null;
            }
            // The default location is the folder holding the OS disk, built from its TargetPath
            // and TargetFolder.
            return new HyperVApplianceStorageLocation
            {
                FriendlyName = "Default",
                FolderPath = Path.Combine(osDiskDescriptor.TargetPath, osDiskDescriptor.TargetFolder)
            };
        }

        /// <summary>
        /// Returns null when the factory's object does not implement
        /// IRemoteHyperVWmiVirtualMachine. Otherwise it attaches the object to the appliance by
        /// BIOS serial number, and the caller must dispose it. The flag is passed on as
        /// ShutdownRemoteHyperVAgentOnDispose.
        /// </summary>
        private IRemoteHyperVWmiVirtualMachine ConnectToApplianceVirtualMachine(bool shutdownRemoteHyperVAgentOnDispose)
        {
            var accountInformation = GetHypervisorAccountInformation<HyperVAccountInformation>();
            var hyperVExtendedParameters = new HyperVExtendedParameters
            {
                ShutdownRemoteHyperVAgentOnDispose = shutdownRemoteHyperVAgentOnDispose
            };
            var version = _metadataCacheService.GetCoreMetadata().Version;
            var vm = _hyperVWmiVirtualMachineFactory.Create(accountInformation.HyperVServerAddress,
                accountInformation.UserName,
                accountInformation.Password, string.Empty, accountInformation.Port,
                hyperVExtendedParameters, version, ShutdownCancellationToken)
                    as IRemoteHyperVWmiVirtualMachine;
            if (vm == null)
            {
                return null;
            }
            vm.Attach(BiosSerialNumber);
            return vm;
        }

        private uint GetOsDiskNumberByVhdxDiskId(Guid vhdxDiskId)
        {
            // With no disk id there is nothing to match, so uint.MaxValue is returned in place of
            // a disk number.
            if (vhdxDiskId == Guid.Empty)
            {
                return uint.MaxValue;
            }
            // Only a trimmed part of the GUID string is compared, as a suffix of each local disk's
            // UniqueId.
            var hypervDiskIdEnd = HyperVVirtualApplianceDiskProvider.TrimToCommonDiskIdentifier(vhdxDiskId.ToString());
            // The disk summary is refreshed before it is read, so the list includes the disk
            // attached just before.
            MsftStorageMetadataService.ForceMsftDisksUpdate();
            var msftDiskSummaryCollection = MsftStorageMetadataService.GetMsftDisksSummary();
            // Single throws if no disk, or more than one disk, ends with that identifier.
            return msftDiskSummaryCollection
                .Single(disk => disk.UniqueId.EndsWith(hypervDiskIdEnd, StringComparison.OrdinalIgnoreCase)).DiskNumber;
        }

        /// <summary>
        /// Creates the folder on the Hyper-V server through WMI and blocks until that process
        /// finishes. The wait uses CancellationToken.None, so appliance shutdown does not interrupt
        /// it.
        /// </summary>
        private void CreateDirectoryIfNeeded(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return;
            }
            var accountInformation = GetHypervisorAccountInformation<HyperVAccountInformation>();
            var wmiWrapper = new Common.Implementation.WmiApi.Wmi(accountInformation.HyperVServerAddress,
                accountInformation.UserName, accountInformation.Password, true);
            var wmiServices = new Common.Implementation.WmiApi.Services.WmiServices(wmiWrapper);
            var createFolderResult = wmiServices.CreateFolder(path, string.Empty);
            wmiServices.WaitProcess(createFolderResult, CancellationToken.None);
        }

        /// <summary>
        /// Sector size passed to CreateVirtualDisk for every new VHDX.
        /// </summary>
        private const int DefaultBytesPerSector = 512;

        private readonly IHyperVWmiVirtualMachineFactory _hyperVWmiVirtualMachineFactory;
        private readonly IMetadataCacheService _metadataCacheService;
        private readonly IRemoteHyperVAgentFactory _remoteHyperVAgentFactory;
    }
}
