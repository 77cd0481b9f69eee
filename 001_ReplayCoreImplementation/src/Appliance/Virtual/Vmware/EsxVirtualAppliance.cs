/*
 * Manages the data disks of a virtual appliance that runs as a VMware ESXi virtual machine,
 * through one ESX server object created in the constructor and released by Dispose. Every public
 * disk operation first calls ConnectToApplianceVirtualMachine, which connects or reconnects with
 * the current account information and picks the machine whose Uuid equals BiosSerialNumber. Disk
 * lists are built by joining the machine's configured VirtualDisk devices with .vmdk files queried
 * from the VM's folder on each datastore. Guest-side disk numbers come from the storage metadata
 * service, matched by the disk UUID without dashes.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Replay.Common.Contracts.Appliance.Virtual.HypervisorCredentials;
using Replay.Common.Contracts.Appliance.Virtual.Provisioning;
using Replay.Common.Contracts.Appliance.Virtual.StorageLocations;
using Replay.Common.Contracts.Appliance.Virtual.StorageMetadata;
using Replay.Common.Contracts.CollectionAlgorithms;
using Replay.Common.Contracts.Storage;
using Replay.Common.Implementation.Virtualization;
using Replay.Common.Implementation.Virtualization.ESXi.Configuring;
using Replay.Common.Implementation.Virtualization.VSphereApi;
using Replay.Core.Contracts.Appliance.Virtual;
using Replay.Localization.Base.Contracts;

using VimApi;

using EsxFileLocation = Replay.Common.Implementation.Virtualization.VSphereApi.EsxFileLocation;
using IEsxDatastore = Replay.Common.Implementation.Virtualization.VSphereApi.IEsxDatastore;
using IEsxServerInternal = Replay.Common.Implementation.Virtualization.VSphereApi.IEsxServerInternal;
using IEsxVirtualMachine = Replay.Common.Implementation.Virtualization.VSphereApi.IEsxVirtualMachine;
using IVimServiceFactory = Replay.Common.Implementation.Virtualization.VSphereApi.IVimServiceFactory;

namespace Replay.Core.Implementation.Appliance.Virtual.Vmware
{
    /// <summary>
    /// Holds one ESX server object for its whole lifetime, so callers must dispose it to release
    /// that object.
    /// </summary>
    internal sealed class EsxVirtualAppliance : VirtualApplianceBase, IDisposable
    {
        /// <summary>
        /// Set once in the constructor and set to null by Dispose; every ESX query and disk change
        /// goes through it.
        /// </summary>
        private IEsxServerInternal _esxServer;
        /// <summary>
        /// The account information the current connection was opened with. It is compared by
        /// reference, not by value, to decide when a reconnect is needed.
        /// </summary>
        private EsxiAccountInformation _esxiAccountInformation;

        /// <inheritdoc />
        public override ulong ApplianceDiskSizeLimitInBytes
        {
            get
            {
                // Latest ESXi 6.7u3 supports up to 62TB drive size. 68169720922112
                return 68169720922112;
            }
        }

        public EsxVirtualAppliance(
            IHypervisorAccountInformationProvider accountInformationProvider,
            IVirtualApplianceIdentifierProviderFactory virtualApplianceIdentifierProviderFactory,
            IVimServiceFactory vimServiceFactory,
            IEsxConnectionFactory esxConnectionFactory,
            IMsftStorageMetadataService storageMetadataService,
            System.Threading.CancellationToken shutdownCancellationToken,
            IEsxConnectionConfigurationService esxConnectionConfigurationService)
            : base(
                  virtualApplianceIdentifierProviderFactory,
                  accountInformationProvider,
                  storageMetadataService,
                  shutdownCancellationToken)
        {
            // Constructing the server opens no connection; the first disk operation connects
            // through ConnectToApplianceVirtualMachine.
            _esxServer = new EsxServer(
                vimServiceFactory,
                esxConnectionFactory,
                new EsxObjectsStorage(),
                shutdownCancellationToken,
                esxConnectionConfigurationService);
        }

        /// <inheritdoc />
        public override VirtualApplianceDiskDescriptorBase AddDisk(VirtualApplianceVirtualDiskCreationParameters parameters)
        {
            // The location must be an ESXi datastore location, and its DatastoreId picks where the
            // new disk file is created.
            var storageLocation = GetVirtualApplianceStorageLocation<EsxiApplianceStorageLocation>(parameters.StorageLocationId);
            var machine = ConnectToApplianceVirtualMachine();
            // The generated name is used both to create the file on ESX and to find the disk again
            // in FindDiskNumberInGuestSystem.
            var diskName = GenerateVirtualDiskName(parameters.DiskName, string.Empty);

            Logger.Debug("Adding a new disk '{0}' of size {1} to virtual appliance '{2}'", diskName, parameters.DiskSize, storageLocation.FriendlyName);
            machine.AddDisk(diskName, parameters.DiskSize, storageLocation.DatastoreId, false, ShutdownCancellationToken);

            // Looks the new disk up in the guest by its UUID, so the descriptor carries the
            // guest's disk number. Throws if the disk is not found.
            var diskNumberInGuestSystem = FindDiskNumberInGuestSystem(machine, storageLocation, diskName);

            // TargetFolder is the VM name because the new disk is later expected at '[datastore]
            // vmname/disk.vmdk'.
            var esxDiskDescriptor = new EsxiVirtualApplianceDiskDescriptor
            {
                DiskNumber = diskNumberInGuestSystem,
                DataStoreId = storageLocation.DatastoreId,
                Capacity = parameters.DiskSize,
                DiskGroupId = BiosSerialNumber,
                DiskState = VirtualApplianceDiskState.Online,
                Name = diskName,
                TargetFolder = machine.Name
            };

            return esxDiskDescriptor;
        }

        /// <inheritdoc />
        public override void DeleteDisk(VirtualApplianceDiskDescriptorBase virtualApplianceDiskDescriptorBase)
        {
            // A descriptor of any other type throws InvalidCastException here.
            var esxDiskDescriptor = (EsxiVirtualApplianceDiskDescriptor) virtualApplianceDiskDescriptorBase;

            var machine = ConnectToApplianceVirtualMachine();
            // The disk is addressed by Name only; the datastore id in the descriptor is not
            // passed.
            machine.DeleteDisk(esxDiskDescriptor.Name, ShutdownCancellationToken);
        }

        /// <inheritdoc />
        public override VirtualApplianceDiskDescriptorCollection GetDisksAttachedToVirtualAppliance()
        {
            var result = new VirtualApplianceDiskDescriptorCollection();

            var machine = ConnectToApplianceVirtualMachine();
            var datacenter = machine.GetDatacenter();
            // The datacenter id is needed for the datastore file queries below, so a machine
            // without one cannot be listed.
            if (datacenter == null)
            {
                throw new InvalidOperationException("Non-null datacenter object expected");
            }

            var datacenterId = datacenter.Id;
            var computeResourceId = machine.ComputeResource.Id;
            var machineName = machine.Name;

            // Keeps only VirtualDisk devices from the VM's hardware list; the as-cast turns other
            // device types into null and the filter drops them.
            var attachedDisks = machine.Configuration.NativeConfig.hardware.device.Select(device => device as VirtualDisk).Where(device => device != null).ToList();
            var diskDatastores = attachedDisks.Select(d => d.GetDatastoreId()).ToList();

            var datastores = machine.ComputeResource.Datastores.ToList();
            // Restricts the compute resource's datastores to those holding at least one attached
            // disk, comparing ids without regard to case, so only those datastores are searched.
            var machineDatastores = datastores.Where(md => diskDatastores.Any(dd => string.Equals(dd, md.Id, StringComparison.OrdinalIgnoreCase))).ToList();

            var fileLocations = new List<EsxFileLocation>();

            foreach (var dataStore in machineDatastores)
            {
                // Searches only the VM's folder on each datastore. For example, datastore 'ds1'
                // and VM 'appliance' give '[ds1] appliance'.
                var parentFolderLocation = string.Format(System.Globalization.CultureInfo.InvariantCulture, "[{0}] {1}", dataStore.Name, machineName);
                var newLocations = _esxServer.QueryDataStoreFiles(datacenterId, computeResourceId, dataStore.Id, parentFolderLocation, "*.vmdk");
                fileLocations.AddRange(newLocations);
            }

            foreach (var attachedDisk in attachedDisks)
            {
                var fileName = attachedDisk.GetFileName();
                var fileNameToUpperInvariant =  fileName.ToUpperInvariant();
                // Group id is the text before the first dot of the backing name. For example,
                // '[ds1] appliance/OS.vmdk' gives '[ds1] appliance/OS'.
                var diskName = fileName.Split('.').First();
                var datastoreId = attachedDisk.GetDatastoreId();
                // A disk is Online when a queried file name occurs inside its backing name, both
                // in upper case; 'OS.vmdk' matches '[ds1] appliance/OS.vmdk'. If two file names
                // match, SingleOrDefault throws.
                var backdatabaseFileLocation = fileLocations.SingleOrDefault(f => fileNameToUpperInvariant.Contains(f.FileName.ToUpperInvariant()));
                var esxDiskDescriptor = new EsxiVirtualApplianceDiskDescriptor
                {
                    Name = fileName,
                    DataStoreId = datastoreId,
                    Capacity = (ulong)attachedDisk.capacityInBytes,
                    DiskState = backdatabaseFileLocation == null
                        ? VirtualApplianceDiskState.Offline
                        : VirtualApplianceDiskState.Online,
                    TargetFolder = machineName,
                    DiskGroupId = diskName
                };

                result.Add(esxDiskDescriptor);
            }

            return result;
        }

        /// <inheritdoc />
        public override VirtualApplianceDiskDescriptorCollection GetDisksInVirtualApplianceStorageLocations()
        {
            var result = new VirtualApplianceDiskDescriptorCollection();

            var storageLocations = AccountInformationProvider.GetAvailableStorageLocations();
            // No configured storage locations yields an empty collection without connecting to
            // ESX.
            if (storageLocations == null || !storageLocations.Any())
            {
                return result;
            }

            // The guest's system disk serial is used later to recognise this appliance's own OS.*
            // file. It is an empty string when no system disk is reported.
            var systemDisk = MsftStorageMetadataService.GetMsftDisksSummary().FirstOrDefault(d => d.IsSystem);
            var operatingDiskSerialNumber = systemDisk == null ? string.Empty : systemDisk.SerialNumber;

            var machine = ConnectToApplianceVirtualMachine();
            // Read once and shared by every storage location, so all locations are matched against
            // the same device list.
            var attachedDisksInfo = machine.Configuration.NativeConfig
                .hardware
                .device
                .Select(device => device as VirtualDisk)
                .Where(device => device != null)
                .ToList();

            foreach (var storageLocation in storageLocations)
            {
                result.AddRange(GetVirtualApplianceDisksInStorageLocation(storageLocation, attachedDisksInfo, operatingDiskSerialNumber, machine));
            }

            return result;
        }

        /// <inheritdoc />
        public override ulong GetFreeSpace(VirtualApplianceStorageLocationBase storageLocation)
        {
            // A location that is not an ESXi datastore reports zero free space, as does a
            // datastore id not found on the compute resource.
            if (!(storageLocation is EsxiApplianceStorageLocation esxLocation))
            {
                return 0;
            }

            var machine = ConnectToApplianceVirtualMachine();
            var computeResource = machine.ComputeResource;
            // SingleOrDefault throws if two datastores share the id.
            var datastore = computeResource.Datastores.SingleOrDefault(ds => ds.Id == esxLocation.DatastoreId);
            return datastore == null ? 0 : datastore.FreeSpace;
        }

        /// <inheritdoc />
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <inheritdoc />
        protected override VirtualApplianceStorageLocationBase GetDefaultStorageLocationInternal()
        {
            // Listing attached disks connects to the VM, so the default location comes from the
            // VM's own OS disk.
            var diskDescriptors = GetDisksAttachedToVirtualAppliance();

            // The default location is the datastore of the first attached disk whose backing file
            // name starts with "OS."; null if there is none.
            var operatingDiskDescriptorBase = diskDescriptors.FirstOrDefault(d => d.Name.Substring(d.Name.LastIndexOf('/') + 1).StartsWith("OS.", StringComparison.OrdinalIgnoreCase));
            var operatingDiskDescriptor = operatingDiskDescriptorBase as EsxiVirtualApplianceDiskDescriptor;
            if (operatingDiskDescriptor == null)
            {
                // No attached disk named OS.* means no default location, and callers receive null.
                return null;
            }

            return new EsxiApplianceStorageLocation
            {
                FriendlyName = "Default",
                DatastoreId = operatingDiskDescriptor.DataStoreId
            };
        }

        /// <summary>
        /// Only the disposing path does work. Nulling the field makes a second Dispose call a
        /// no-op.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (_esxServer != null)
                {
                    _esxServer.Dispose();
                    _esxServer = null;
                }
            }
        }

        private IEsxVirtualMachine ConnectToApplianceVirtualMachine()
        {
            var esxiAccountInformation = GetHypervisorAccountInformation<EsxiAccountInformation>();
            // On the first call the field is null, so a connection is always opened. Later, a
            // reconnect happens only when the provider returns a different object, even one with
            // equal values.
            if (!ReferenceEquals(esxiAccountInformation, _esxiAccountInformation))
            {
                _esxiAccountInformation = esxiAccountInformation;

                _esxServer.Connect(_esxiAccountInformation.VcenterHost, _esxiAccountInformation.VcenterPort, _esxiAccountInformation.UserName, _esxiAccountInformation.Password);
                _esxServer.Refresh();
            }

            // Covers a connection that dropped while the account information stayed the same by
            // reconnecting with the cached values. Refresh follows each Connect so VirtualMachines
            // reflects the server state.
            if (!_esxServer.IsConnected)
            {
                _esxServer.Connect(_esxiAccountInformation.VcenterHost, _esxiAccountInformation.VcenterPort, _esxiAccountInformation.UserName, _esxiAccountInformation.Password);
                _esxServer.Refresh();
            }

            var vms = _esxServer.VirtualMachines.ToList();

            // The appliance finds itself by comparing each VM's Uuid with BiosSerialNumber,
            // exactly and with case; the first match wins.
            var machine = vms.FirstOrDefault(x => x.Uuid == BiosSerialNumber);

            if (machine == null)
            {
                var errorMessage = SafeFormatter.Format(VirtualApplianceLocalization.Culture, VirtualApplianceLocalization.VirtualMachineWithLocationIdNotFoundError, BiosSerialNumber);
                throw new InvalidOperationException(errorMessage);
            }

            return machine;
        }

        private uint FindDiskNumberInGuestSystem(IEsxVirtualMachine machine, EsxiApplianceStorageLocation storageLocation, string diskName)
        {
            Logger.Debug("Find a disk number for the virtual disk '{0}' in the guest operating system", diskName);

            var computeResource = machine.ComputeResource;

            // Unlike the other datastore lookups, this uses Equals, which is case-sensitive.
            var datastore = computeResource.Datastores.FirstOrDefault(x => x.Id.Equals(storageLocation.DatastoreId));
            if (datastore == null)
            {
                var errorMessage = SafeFormatter.Format(VirtualApplianceLocalization.Culture, VirtualApplianceLocalization.DatastoreNotFoundError, storageLocation.DatastoreId);
                throw new InvalidOperationException(errorMessage);
            }

            // Datastore 'ds1', VM 'appliance' and disk 'data1' give '[ds1] appliance/data1.vmdk'.
            // An attached disk's backing name must equal this, ignoring case.
            var expectedDiskLocation = string.Format(System.Globalization.CultureInfo.InvariantCulture, "[{0}] {1}/{2}.vmdk", datastore.Name, machine.Name, diskName);

            var attachedDisksInfo = machine.Configuration.NativeConfig
                .hardware
                .device
                .Select(device => device as VirtualDisk)
                .Where(device => device != null)
                .ToList();

            foreach (var attachedDiskInfo in attachedDisksInfo)
            {
                var fileName = attachedDiskInfo.GetFileName();
                if (!fileName.Equals(expectedDiskLocation, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // The VMware disk UUID with its dashes removed is compared with guest serial
                // numbers; for example, 'ab-cd' becomes 'abcd'.
                var diskSerialNumber = attachedDiskInfo.GetUuid().Replace("-", string.Empty);
                // Forces a metadata refresh before reading, so a disk added moments ago can be
                // seen by the lookup.
                MsftStorageMetadataService.ForceMsftDisksUpdate();
                var guestDisk = MsftStorageMetadataService
                    .GetMsftDisksSummary()
                    .FirstOrDefault(x => x.SerialNumber.Equals(diskSerialNumber, StringComparison.OrdinalIgnoreCase));

                // The disk exists on ESX but the guest has not reported it, so the method throws
                // instead of returning a number.
                if (guestDisk == null)
                {
                    var errorMessage = SafeFormatter.Format(VirtualApplianceLocalization.Culture, VirtualApplianceLocalization.DiskWithSerialNumberNotFoundError, diskSerialNumber);
                    throw new InvalidOperationException(errorMessage);
                }

                Logger.Debug("The disk number in the guest operating system is '{0}'", guestDisk.DiskNumber);

                return guestDisk.DiskNumber;
            }

            // Reached only when no attached device has the expected backing path.
            var newDiskNotFoundErrorMessage = SafeFormatter.Format(VirtualApplianceLocalization.Culture, VirtualApplianceLocalization.NewDiskNotFoundError, expectedDiskLocation);
            throw new InvalidOperationException(newDiskNotFoundErrorMessage);
        }

        private VirtualApplianceDiskDescriptorCollection GetVirtualApplianceDisksInStorageLocation(
            VirtualApplianceStorageLocationBase storageLocation,
            IList<VirtualDisk> attachedDisksInfo,
            string operatingDiskSerialNumber,
            IEsxVirtualMachine virtualMachine)
        {
            var esxiStorageLocation = storageLocation as EsxiApplianceStorageLocation;
            var result = new VirtualApplianceDiskDescriptorCollection();
            // Locations that are not ESXi datastores contribute no disks.
            if (esxiStorageLocation == null)
            {
                return result;
            }

            // Builds the search pattern '*.*.vadisk.vmdk', which selects the appliance disk files
            // on the datastore.
            var fileNameExpression = string.Format(
                System.Globalization.CultureInfo.InvariantCulture,
                "*.*.{0}.vmdk",
                "vadisk");

            // Single throws if the location's datastore is not on this compute resource or appears
            // twice.
            var esxiStorageLocationDataStoreName = virtualMachine.ComputeResource.Datastores.Single(ds => ds.Id == esxiStorageLocation.DatastoreId).Name;

            // Only the VM's own folder on that datastore is searched.
            var queriedFileInLocation = string.Format(
                System.Globalization.CultureInfo.InvariantCulture,
                "[{0}] {1}",
                esxiStorageLocationDataStoreName,
                virtualMachine.Name);

            var disks = _esxServer
                .QueryDataStoreFiles(
                    virtualMachine.GetDatacenter().Id,
                    virtualMachine.ComputeResource.Id,
                    esxiStorageLocation.DatastoreId,
                    queriedFileInLocation,
                    fileNameExpression)
                .ToList();

            if (!disks.Any())
            {
                return result;
            }

            foreach (var disk in disks)
            {
                // Files whose name begins with BiosSerialNumber count as this appliance's backup
                // database disks and are always listed.
                var isBackupDatabaseDisk = disk.FileName.StartsWith(BiosSerialNumber, StringComparison.OrdinalIgnoreCase);

                if (!isBackupDatabaseDisk)
                {
                    // Any other file is listed only when it is named OS.* and is the backing file
                    // of the guest's system disk; everything else is skipped.
                    if (!disk.FileName.StartsWith("OS.", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    // Finds the attached device whose UUID, with dashes removed, equals the system
                    // disk serial. SingleOrDefault throws if two devices match.
                    var operatingDisk = attachedDisksInfo.SingleOrDefault(d => string.Equals(operatingDiskSerialNumber, d.GetUuid().Replace("-", string.Empty), StringComparison.OrdinalIgnoreCase));
                    if (operatingDisk == null)
                    {
                        continue;
                    }

                    // For example, a system disk backed by '[ds1] appliance/OS.x.vadisk.vmdk'
                    // makes the file 'OS.x.vadisk.vmdk' count.
                    isBackupDatabaseDisk = operatingDisk.GetFileName().EndsWith(disk.FileName, StringComparison.OrdinalIgnoreCase);
                }

                if (isBackupDatabaseDisk)
                {
                    // Files present on the datastore but not attached to the VM are listed Offline
                    // with zero capacity. Attached files are Online with the device's capacity.
                    var backupDatabaseDisk = attachedDisksInfo.SingleOrDefault(d => d.GetFileName().EndsWith(disk.FileName, StringComparison.OrdinalIgnoreCase));
                    var esxDiskDescriptor = new EsxiVirtualApplianceDiskDescriptor
                    {
                        Name = disk.FileName,
                        TargetFolder = virtualMachine.Name,
                        DataStoreId = esxiStorageLocation.DatastoreId,
                        DiskGroupId = BiosSerialNumber,
                        Capacity = (ulong) (backupDatabaseDisk?.capacityInBytes ?? 0),
                        DiskState = backupDatabaseDisk == null
                            ? VirtualApplianceDiskState.Offline
                            : VirtualApplianceDiskState.Online
                    };

                    result.Add(esxDiskDescriptor);
                }
            }

            return result;
        }
    }
}
