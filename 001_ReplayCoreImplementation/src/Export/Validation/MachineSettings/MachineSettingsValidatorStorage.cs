/*
 * Builds a chain of validators that check whether volume images can be exported to a given virtual
 * machine location. The input tuple carries the target location (Item1), the volume images to
 * export (Item2) and the agent id (Item3). GetParameterType keys on the location's runtime type,
 * and ValidatorCreators maps each supported type to a private creator. Each creator wires
 * platform-specific objects, such as a WMI wrapper, an SSH session or the vSphere service, into
 * path, accessibility, free-space or platform-limit validators and joins them with Combine. The
 * three VirtualBox location types share one creator that branches on Linux versus Windows targets.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Replay.Common.Contracts.Metadata;
using Replay.Common.Contracts.Virtualization;
using Replay.Common.Contracts.Virtualization.Azure;
using Replay.Common.Contracts.Virtualization.HyperV;
using Replay.Common.Contracts.WmiApi;
using Replay.Common.Implementation.Cluster.FailoverCluster;
using Replay.Common.Implementation.Utilities;
using Replay.Common.Implementation.Utilities.IOWrappers;
using Replay.Common.Implementation.Virtualization.HyperV;
using Replay.Common.SSHClient;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Contracts.Validation;
using Replay.Core.Contracts.VSphere;
using Replay.Core.Implementation.Export.Validation.Esxi;
using Replay.Core.Implementation.Export.Validation.HyperV;
using Replay.Core.Implementation.Export.Validation.VirtualBox;
using Replay.Core.Implementation.Export.Validation.VMWare;
using Replay.Core.Implementation.Export.Validation.WindowsAzure;
using Replay.Core.Implementation.Utilities.Storage;

namespace Replay.Core.Implementation.Export.Validation.MachineSettings
{
    public class MachineSettingsValidatorStorage : ValidatorStorageBase<Tuple<VirtualMachineLocation, ICollection<IVolumeImage>, Guid>>,
        IMachineSettingsValidatorStorage
    {
        /// <summary>
        /// Wildcard patterns handed to the free-space validators for VirtualBox and VMware
        /// Workstation targets respectively. The VirtualBox pattern is used on both the Linux and
        /// the Windows branch.
        /// </summary>
        private const string VirtualBoxExtension = "*.vhd";
        private const string VmWareExtension = "*.vmdk";

        /// <summary>
        /// Factories for the path-access checks and free-space retrievers; each creator picks the
        /// Windows, Linux SSH or ESXi variant for its target.
        /// </summary>
        private readonly IFreeSpaceRetrieverFactory _freeSpaceRetrieverFactory;
        private readonly IPathAccessibilityValidatorFactory _pathAccessibilityValidatorFactory;

        private readonly IVMWareValidationFactory _vmwareValidationFactory;
        private readonly IVirtualBoxValidationFactory _virtualBoxValidationFactory;
        /// <summary>
        /// The share factory, the network helper and the failover cluster helper factory are used
        /// only by the Hyper-V free-space validator, and the vSphere service only by the ESXi
        /// creator.
        /// </summary>
        private readonly IHyperVRemoteLocationShareFactory _shareFactory;
        private readonly IWmiWrapperFactory _wmiWrapperFactory;
        private readonly INetworkHelper _networkHelper;
        private readonly IIOFacade _ioFacade;
        private readonly IRecoveryPointStorageMetadataFactory _recoveryPointStorageMetadataFactory;
        private readonly IWindowsFailoverClusterHelperFactory _failoverClusterHelperFactory;
        private readonly IWindowsAzureValidationFactory _windowsAzureValidationFactory;
        private readonly IVSphereService _vsphereService;

        /// <summary>
        /// Stores each dependency as given, without null checks, so a missing one only surfaces
        /// when the creator that uses it runs.
        /// </summary>
        public MachineSettingsValidatorStorage(
                                    IFreeSpaceRetrieverFactory freeSpaceRetrieverFactory, 
                                    IPathAccessibilityValidatorFactory pathAccessibilityValidatorFactory,
                                    IVMWareValidationFactory vmwareValidationFactory,
                                    IVirtualBoxValidationFactory virtualBoxValidationFactory,
                                    IWmiWrapperFactory wmiWrapperFactory,
                                    IHyperVRemoteLocationShareFactory shareFactory,
                                    INetworkHelper networkHelper, 
                                    IIOFacade ioFacade,
                                    IRecoveryPointStorageMetadataFactory recoveryPointStorageMetadataFactory,
                                    IWindowsFailoverClusterHelperFactory failoverClusterHelperFactory, 
            IWindowsAzureValidationFactory windowsAzureValidationFactory,
            IVSphereService vsphereService)
        {
            _freeSpaceRetrieverFactory = freeSpaceRetrieverFactory;
            _pathAccessibilityValidatorFactory = pathAccessibilityValidatorFactory;
            _vmwareValidationFactory = vmwareValidationFactory;
            _virtualBoxValidationFactory = virtualBoxValidationFactory;
            _shareFactory = shareFactory;
            _wmiWrapperFactory = wmiWrapperFactory;
            _networkHelper = networkHelper;
            _ioFacade = ioFacade;
            _recoveryPointStorageMetadataFactory = recoveryPointStorageMetadataFactory;
            _failoverClusterHelperFactory = failoverClusterHelperFactory;
            _windowsAzureValidationFactory = windowsAzureValidationFactory;
            _vsphereService = vsphereService;
        }

        /// <summary>
        /// Creates a fresh dictionary on each read. Dictionary.Add would throw on a repeated key,
        /// so each location type appears once. The three VirtualBox types share
        /// CreateVirtualBoxValidators.
        /// </summary>
        protected override IDictionary<Type, Func<Tuple<VirtualMachineLocation, ICollection<IVolumeImage>, Guid>, ValidatorBase>> ValidatorCreators
        {
            get
            {
                Dictionary<Type, Func<Tuple<VirtualMachineLocation, ICollection<IVolumeImage>, Guid>, ValidatorBase>> creators =
                    new Dictionary<Type, Func<Tuple<VirtualMachineLocation, ICollection<IVolumeImage>, Guid>, ValidatorBase>>();

                creators.Add(typeof(VmwareWorkstationVirtualMachineLocation), CreateVmwareWorkstationValidators);
                creators.Add(typeof(HyperVVirtualMachineLocation), CreateHyperVValidators);
                creators.Add(typeof(VirtualBoxVirtualMachineLocation), CreateVirtualBoxValidators);
                creators.Add(typeof(VirtualBoxRemoteLinuxVirtualMachineLocation), CreateVirtualBoxValidators);
                creators.Add(typeof(VirtualBoxRemoteWindowsVirtualMachineLocation), CreateVirtualBoxValidators);
                creators.Add(typeof (VmwareEsxVirtualMachineLocation), CreateEsxiValidators);
                creators.Add(typeof(WindowsAzureVirtualMachineLocation), CreateWindowsAzureValidators);

                return creators;
            }
        }

        /// <summary>
        /// Returns the exact runtime type of the location, so a null Item1 throws
        /// NullReferenceException here.
        /// </summary>
        protected override Type GetParameterType(Tuple<VirtualMachineLocation, ICollection<IVolumeImage>, Guid> parameter)
        {
            return parameter.Item1.GetType();
        }

        /// <summary>
        /// When Item1 is not a Workstation location, the path and credentials stay empty strings
        /// rather than null, so the factories below still get strings. If the factory builds a
        /// VMWareVirtualMachinePathValidator, that validator then rejects the empty path with
        /// ExportException.
        /// </summary>
        private ValidatorBase CreateVmwareWorkstationValidators(Tuple<VirtualMachineLocation, ICollection<IVolumeImage>, Guid> tuple)
        {
            VmwareWorkstationVirtualMachineLocation location = tuple.Item1 as VmwareWorkstationVirtualMachineLocation;
            ICollection<IVolumeImage> volumeImages = tuple.Item2;
            Guid agentId = tuple.Item3;
            string path = string.Empty;
            string userName = string.Empty;
            string password = string.Empty;
            if (location != null)
            {
                path = location.FullTargetPath;
                userName = location.UserName;
                password = location.Password;
            }

            // The Windows accessibility check and the WinAPI free-space retriever use the
            // location's own credentials and its FullTargetPath.
            IPathAccessibilityValidator pathAccessibilityValidator = _pathAccessibilityValidatorFactory.CreateWindowsValidator(userName, password, true);
            IFreeSpaceRetriever freeSpaceRetriever = _freeSpaceRetrieverFactory.CreateWinApiRetriever();

            ValidatorBase virtualMachinePathValidator = _vmwareValidationFactory.CreateVirtualMachinePathValidator(path, agentId);
            ValidatorBase commonPathValidator = new VirtualMachineCommonPathAccessibilityValidator(path, pathAccessibilityValidator);
            ValidatorBase freeSpaceValidator = new VirtualMachineFreeSpaceValidatorWindows(volumeImages, freeSpaceRetriever, _ioFacade, path, VmWareExtension);
            // Chained in the order VMware path check, common accessibility check, free-space
            // check. The free-space check is given the .vmdk pattern through VmWareExtension.
            return virtualMachinePathValidator.Combine(commonPathValidator).Combine(freeSpaceValidator);
        }

        /// <summary>
        /// Item1 is read through an as cast but dereferenced without a null check, so it must be a
        /// Hyper-V location.
        /// </summary>
        private ValidatorBase CreateHyperVValidators(Tuple<VirtualMachineLocation, ICollection<IVolumeImage>, Guid> tuple)
        {
            HyperVVirtualMachineLocation location = tuple.Item1 as HyperVVirtualMachineLocation;
            ICollection<IVolumeImage> volumeImages = tuple.Item2;

            // One WMI wrapper, opened against the Hyper-V server with the location's credentials,
            // is shared by the path availability validator and the free-space validator.
            IWmiWrapper wmi = _wmiWrapperFactory.Create(location.HyperVServerAddress, location.UserName, location.Password, true);

            HyperVPathAvailabilityValidator pathAccessibilityValidator = new HyperVPathAvailabilityValidator(wmi, location.VirtualDisksLocation);
            IFreeSpaceRetriever freeSpaceRetriever = _freeSpaceRetrieverFactory.CreateWinApiRetriever();
            HyperVFreeSpaceValidator freeSpaceValidator = new HyperVFreeSpaceValidator(volumeImages, freeSpaceRetriever, _ioFacade,
                                                                                       wmi, _networkHelper, _shareFactory, location, _failoverClusterHelperFactory);
            // First() throws InvalidOperationException when no volume images are given, so at
            // least one is required. Only the first image's metadata is passed alongside the full
            // collection.
            var storageMetadata = _recoveryPointStorageMetadataFactory.GetStorageMetadata(volumeImages, volumeImages.First().Metadata);
            HyperVLimitationsValidator hyperVLimitationsValidator = new HyperVLimitationsValidator(location, volumeImages, storageMetadata);
            // Chained as platform limits first, then disk location availability, then free space.
            return hyperVLimitationsValidator.Combine(pathAccessibilityValidator).Combine(freeSpaceValidator);
        }

        /// <summary>
        /// Serves local, remote Linux and remote Windows VirtualBox locations. linuxLocation is
        /// cast from location, so it is non-null only when Item1 is also a
        /// VirtualBoxVirtualMachineLocation.
        /// </summary>
        private ValidatorBase CreateVirtualBoxValidators(Tuple<VirtualMachineLocation, ICollection<IVolumeImage>, Guid> tuple)
        {
            ICollection<IVolumeImage> volumeImages = tuple.Item2;
            VirtualBoxVirtualMachineLocation location = tuple.Item1 as VirtualBoxVirtualMachineLocation;
            VirtualBoxRemoteLinuxVirtualMachineLocation linuxLocation = location as VirtualBoxRemoteLinuxVirtualMachineLocation;
            Guid agentId = tuple.Item3;
            string path = string.Empty;
            string userName = string.Empty;
            string password = string.Empty;
            if (location != null)
            {
                // The path string comes from the location's ToString, not from a path property. It
                // feeds the Windows free-space validator and the common accessibility check.
                path = location.ToString();
                userName = location.UserName;
                password = location.Password;
            }

            IPathAccessibilityValidator pathAccessibilityValidator;
            IFreeSpaceRetriever freeSpaceRetriever;
            VirtualMachineFreeSpaceValidatorBase freeSpaceValidator;
            // Remote Linux targets are checked over SSH. One set of session parameters, built from
            // the location's host, port, credentials and timeout, drives both the accessibility
            // validator and the free-space retriever.
            if (linuxLocation != null)
            {
                SshSessionParameters sshSessionParameters = new SshSessionParameters
                {
                    Host = linuxLocation.Host,
                    Port = linuxLocation.Port,
                    Password = linuxLocation.Password,
                    Timeout = linuxLocation.Timeout,
                    UserName = linuxLocation.UserName
                };
                pathAccessibilityValidator = _pathAccessibilityValidatorFactory.CreateLinuxSshValidator(sshSessionParameters);
                freeSpaceRetriever = _freeSpaceRetrieverFactory.CreateLinuxSshRetriever(sshSessionParameters);
                // The Linux free-space validator receives the location object instead of the path
                // string.
                freeSpaceValidator = new VirtualBoxVirtualMachineFreeSpaceValidatorLinux(volumeImages, freeSpaceRetriever, location, VirtualBoxExtension);
            }
            else
            {
                // Remote Windows targets swap in the share credentials for the accessibility
                // check, while local ones keep the location's UserName and Password.
                var remoteLocation = location as VirtualBoxRemoteWindowsVirtualMachineLocation;
                if (remoteLocation != null)
                {
                    userName = remoteLocation.ShareUserName;
                    password = remoteLocation.SharePassword;
                }
                pathAccessibilityValidator = _pathAccessibilityValidatorFactory.CreateWindowsValidator(userName, password, true);
                freeSpaceRetriever = _freeSpaceRetrieverFactory.CreateWinApiRetriever();
                freeSpaceValidator = new VirtualMachineFreeSpaceValidatorWindows(volumeImages, freeSpaceRetriever, _ioFacade, path, VirtualBoxExtension);
            }

            // The VirtualBox path validator takes the location object, while the common
            // accessibility check takes the path string. All three validators are chained as path
            // check, accessibility check, free-space check.
            ValidatorBase virtualMachinePathValidator = _virtualBoxValidationFactory.CreateVirtualMachinePathValidator(location, agentId);
            ValidatorBase commonPathValidator = new VirtualMachineCommonPathAccessibilityValidator(path, pathAccessibilityValidator);
            return virtualMachinePathValidator.Combine(commonPathValidator).Combine(freeSpaceValidator);
        }
        /// <summary>
        /// The direct cast throws InvalidCastException if Item1 is not an ESX location, unlike the
        /// as casts in the other creators.
        /// </summary>
        private ValidatorBase CreateEsxiValidators(Tuple<VirtualMachineLocation, ICollection<IVolumeImage>, Guid> tuple)
        {
            VmwareEsxVirtualMachineLocation vmLocation = (VmwareEsxVirtualMachineLocation)tuple.Item1;
            ICollection<IVolumeImage> volumeImages = tuple.Item2;
            // The ESXi free-space retriever is given the vCenter host, port and credentials, plus
            // the datacenter, compute resource and resource pool ids from the location.
            EsxServerFreeSpaceRetrievalInfo esxiServerInfo = new EsxServerFreeSpaceRetrievalInfo
            {
                ComputeResourceId = vmLocation.ComputeResourceId,
                DatacenterId = vmLocation.DatacenterId,
                ResourcePoolId = vmLocation.ResourcePoolId,
                Server = vmLocation.VcenterHost,
                Port = vmLocation.VcenterPort,
                UserName = vmLocation.UserName,
                Password = vmLocation.Password,
            };
            IFreeSpaceRetriever freeSpaceRetriever = _freeSpaceRetrieverFactory.CreateEsxiRetriever(esxiServerInfo);
            EsxiDataStoreNameValidator dataStoreNameValidator = new EsxiDataStoreNameValidator(_vsphereService, vmLocation, volumeImages);
            ValidatorBase freeSpaceValidator;

            // PerVirtualDisk selects the multiple-datastore free-space validator; every other
            // allocation policy selects the single-datastore one.
            if (vmLocation.AllocationPolicy == VmwareEsxDiskAllocation.PerVirtualDisk)
            {
                freeSpaceValidator = new EsxiMultipleDataStoresFreeSpaceValidator(volumeImages, freeSpaceRetriever, vmLocation, _vsphereService);
            }
            else
            {
                freeSpaceValidator = new EsxiSingleDataStoreFreeSpaceValidator(volumeImages, freeSpaceRetriever, vmLocation, _vsphereService);
            }

            // The datastore name check is chained ahead of the free-space check.
            return dataStoreNameValidator.Combine(freeSpaceValidator);
        }

        /// <summary>
        /// OS architecture, OS version and BIOS type all come from the first volume image's
        /// metadata, so an empty collection makes First() throw InvalidOperationException.
        /// </summary>
        private ValidatorBase CreateWindowsAzureValidators(Tuple<VirtualMachineLocation, ICollection<IVolumeImage>, Guid> tuple)
        {
            ICollection<IVolumeImage> volumeImages = tuple.Item2;
            AgentMetadata metadata = volumeImages.First().Metadata;
            var storageMetadata = _recoveryPointStorageMetadataFactory.GetStorageMetadata(volumeImages, metadata);

            ValidatorBase diskSizeValidator = _windowsAzureValidationFactory.CreateDiskSizeValidator(volumeImages, storageMetadata);
            ValidatorBase machineSettingsValidator = _windowsAzureValidationFactory.CreateGuestMachineSettingsValidator(metadata.OSArchitecture, metadata.OSVersion);
            ValidatorBase uefiValidator = _windowsAzureValidationFactory.CreateUefiPartitionValidator(metadata.BiosType);

            // Chained as disk size check, then guest OS settings check, then UEFI partition check.
            return diskSizeValidator.Combine(machineSettingsValidator).Combine(uefiValidator);
        }
    }
}
