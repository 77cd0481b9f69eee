/*
 * Chooses and builds the validators that check an export target before a virtual machine is
 * exported, based on the concrete location class. ValidatorCreators maps each supported location
 * type to a factory delegate, and the base class is handed that map. Each delegate casts the
 * location to its own type and pairs the checks with Combine. ESXi and Azure are delegated to the
 * vSphere service and the Azure factory. Hyper-V, VMware Workstation and the three VirtualBox
 * variants combine a "target already holds a machine" check with a path reachability or
 * writability check. The injected services are only held here and passed on to the validators each
 * delegate creates.
 */
using Replay.Common.Contracts.Virtualization;
using Replay.Common.Contracts.Virtualization.Azure;
using Replay.Common.Contracts.Virtualization.ESXi;
using Replay.Common.Contracts.Virtualization.HyperV;
using Replay.Common.Contracts.WmiApi;
using Replay.Common.Implementation.Cluster.FailoverCluster;
using Replay.Common.Implementation.Utilities;
using Replay.Common.Implementation.Utilities.IOWrappers;
using Replay.Common.Implementation.Virtualization.HyperV;
using Replay.Common.Implementation.Virtualization.VSphereApi;
using Replay.Common.SSHClient;
using Replay.Core.Contracts.Export;
using Replay.Core.Contracts.Validation;
using Replay.Core.Contracts.VSphere;
using Replay.Core.Implementation.Export.Validation.HyperV;
using Replay.Core.Implementation.Export.Validation.MachineSettings;
using Replay.Core.Implementation.Export.Validation.VirtualBox;
using Replay.Core.Implementation.Export.Validation.VMWare;
using Replay.Core.Implementation.Export.Validation.WindowsAzure;
using Replay.Core.Implementation.Utilities.Storage;
using System;
using System.Collections.Generic;

namespace Replay.Core.Implementation.Export.Validation.ExportLocation
{
    public class ExportLocationValidatorStorage : ValidatorStorageBase<VirtualMachineLocation>, IExportLocationValidatorStorage
    {
        private readonly IHyperVWmiConnectionFactory _hyperVWmiConnectionFactory;
        private readonly IHyperVHelper _hyperVHelper;
        private readonly INetworkHelper _networkHelper;
        private readonly IIOFacade _ioFacade;
        private readonly IHyperVRemoteLocationShareFactory _shareFactory;
        private readonly IWmiWrapperFactory _wmiWrapperFactory;
        private readonly IVSphereService _vsphereService;
        private readonly IPathAccessibilityValidatorFactory _pathAccessibilityValidatorFactory;
        private readonly IWindowsFailoverClusterHelperFactory _failoverClusterHelperFactory;
        private readonly IWindowsAzureValidationFactory _windowsAzureValidationFactory;

        /// <summary>
        /// All ten dependencies are stored unchanged; nothing is contacted until a delegate from
        /// ValidatorCreators runs.
        /// </summary>
        public ExportLocationValidatorStorage(IHyperVWmiConnectionFactory hyperVWmiConnectionFactory,
            IHyperVHelper hyperVHelper, INetworkHelper networkHelper, IIOFacade ioFacade, 
            IWmiWrapperFactory wmiWrapperFactory, IHyperVRemoteLocationShareFactory shareFactory, 
            IVSphereService vsphereService, IPathAccessibilityValidatorFactory pathAccessibilityValidatorFactory, 
            IWindowsFailoverClusterHelperFactory failoverClusterHelperFactory, IWindowsAzureValidationFactory windowsAzureValidationFactory
            )
        {
            _hyperVWmiConnectionFactory = hyperVWmiConnectionFactory;
            _hyperVHelper = hyperVHelper;
            _networkHelper = networkHelper;
            _ioFacade = ioFacade;
            _wmiWrapperFactory = wmiWrapperFactory;
            _shareFactory = shareFactory;
            _vsphereService = vsphereService;
            _pathAccessibilityValidatorFactory = pathAccessibilityValidatorFactory;
            _failoverClusterHelperFactory = failoverClusterHelperFactory;
            _windowsAzureValidationFactory = windowsAzureValidationFactory;
        }

        /// <summary>
        /// The map is rebuilt on every read, so its delegates see the current field values. Each
        /// delegate downcasts without checking, so a location registered under the wrong key fails
        /// with an InvalidCastException rather than a validation message.
        /// </summary>
        protected override IDictionary<Type, Func<VirtualMachineLocation, ValidatorBase>> ValidatorCreators
        {
            get
            {
                var creators = new Dictionary<Type, Func<VirtualMachineLocation, ValidatorBase>>();
                // ESXi locations get one validator, which talks to vCenter through the shared
                // vSphere service.
                creators.Add(typeof(VmwareEsxVirtualMachineLocation),
                    location => new VmwareEsxVirtualMachineLocationValidator((VmwareEsxVirtualMachineLocation)location, _vsphereService));
                // Hyper-V needs extra setup, so it goes through a helper instead of an inline
                // constructor call.
                creators.Add(typeof(HyperVVirtualMachineLocation),
                    location => CreateVirtualMachineLocationValidator((HyperVVirtualMachineLocation)location));
                creators.Add(typeof(VmwareWorkstationVirtualMachineLocation),
                    CreateVmwareVirtualMachinePathAccessibilityValidator);
                // All three VirtualBox location types share one creator, which inspects the
                // concrete type itself to choose between the SSH and Windows checks.
                creators.Add(typeof(VirtualBoxVirtualMachineLocation), CreateVirtualBoxVirtualMachinePathValidators);
                creators.Add(typeof(VirtualBoxRemoteLinuxVirtualMachineLocation), CreateVirtualBoxVirtualMachinePathValidators);
                creators.Add(typeof(VirtualBoxRemoteWindowsVirtualMachineLocation), CreateVirtualBoxVirtualMachinePathValidators);
                creators.Add(typeof(WindowsAzureVirtualMachineLocation), CreateWindowsAzureValidators);
                return creators;
            }
        }

        /// <summary>
        /// Builds a WMI wrapper from the location's server address and credentials, used only by
        /// the path-availability check on VirtualDisksLocation. That check is joined to the full
        /// Hyper-V location validator, which receives every Hyper-V related service this class
        /// holds.
        /// </summary>
        private ValidatorBase CreateVirtualMachineLocationValidator(HyperVVirtualMachineLocation location)
        {
            var pathWmiWrapper = _wmiWrapperFactory.Create(location.HyperVServerAddress, location.UserName, location.Password, true);
            var pathAvailabilityValidator = new HyperVPathAvailabilityValidator(pathWmiWrapper,
                location.VirtualDisksLocation);
            var checker = new HyperVVirtualMachineLocationValidator(location, _hyperVWmiConnectionFactory, _ioFacade, _hyperVHelper, _networkHelper, _shareFactory, _wmiWrapperFactory, _failoverClusterHelperFactory);
            return checker.Combine(pathAvailabilityValidator);
        }

        /// <summary>
        /// Checks the same FullTargetPath twice. First it checks that the path is reachable with
        /// the supplied Windows credentials. Then it checks, through the VMware availability
        /// validator, whether the path is free to use.
        /// </summary>
        private ValidatorBase CreateVmwareVirtualMachinePathAccessibilityValidator(VirtualMachineLocation location)
        {
            var vmWareLocation = (VmwareWorkstationVirtualMachineLocation)location;
            var pathAccessibilityValidator = _pathAccessibilityValidatorFactory.CreateWindowsValidator(vmWareLocation.UserName, vmWareLocation.Password, false);
            var accessibilityValidator = new VirtualMachineCommonPathAccessibilityValidator(vmWareLocation.FullTargetPath, pathAccessibilityValidator);
            var pathAvailabilityValidator = new VMWareVirtualMachinePathAvailabilityValidator(vmWareLocation.FullTargetPath);
            return accessibilityValidator.Combine(pathAvailabilityValidator);
        }

        /// <summary>
        /// Soft casts are used because this creator is registered for three types. When the
        /// location is not a VirtualBoxVirtualMachineLocation, all three casts give null. Path and
        /// credentials then stay empty strings, and the Windows branch is taken.
        /// </summary>
        private ValidatorBase CreateVirtualBoxVirtualMachinePathValidators(VirtualMachineLocation location)
        {
			var vbLocation = location as VirtualBoxVirtualMachineLocation;
			var linuxLocation = vbLocation as VirtualBoxRemoteLinuxVirtualMachineLocation;
			var windowsLocation = vbLocation as VirtualBoxRemoteWindowsVirtualMachineLocation;					
			var path = string.Empty;
			var userName = string.Empty;
			var password = string.Empty;

			// The base class supplies the defaults: the path to test and the credentials for a
			// local Windows check.
			if(vbLocation != null)
			{
				path = vbLocation.Path;
				userName = vbLocation.UserName;
				password = vbLocation.Password;									
			}
														
			IPathAccessibilityValidator accessibilityValidator;
			ValidatorBase pathAvailabilityValidator;

			// For a remote Linux host, both the duplicate check and the accessibility check go
			// over SSH, built from the location's own connection settings. The userName and
			// password locals are not used on this branch.
			if(linuxLocation != null)
			{
                var sshParameters = new SshSessionParameters
                {
                    Host = linuxLocation.Host,
                    Password = linuxLocation.Password,
                    Port = linuxLocation.Port,
                    Timeout = linuxLocation.Timeout,
                    UserName = linuxLocation.UserName
                };
				pathAvailabilityValidator = new VirtualBoxDuplicatePathValidatorLinuxSsh(vbLocation);
				accessibilityValidator = _pathAccessibilityValidatorFactory.CreateLinuxSshValidator(sshParameters);
			}
			else
			{
				// A remote Windows host is reached through a file share, so the share credentials
				// replace the base ones. A plain local VirtualBox location keeps the base
				// credentials.
				if(windowsLocation != null)
				{
					userName = windowsLocation.ShareUserName;
					password = windowsLocation.SharePassword;														
				}				

				pathAvailabilityValidator = new VirtualBoxDuplicatePathValidatorWindows(vbLocation, _ioFacade);
				accessibilityValidator = _pathAccessibilityValidatorFactory.CreateWindowsValidator(userName, password, false);
			}

			// The accessibility check always uses the base Path, on every branch. It is combined
			// after the duplicate-path check for that branch.
			var checker = new VirtualMachineCommonPathAccessibilityValidator(path, accessibilityValidator);
			return pathAvailabilityValidator.Combine(checker);
        }

        /// <summary>
        /// Azure gets only the duplicate-path validator from the Azure validation factory; no path
        /// accessibility check is built here.
        /// </summary>
        private ValidatorBase CreateWindowsAzureValidators(VirtualMachineLocation location)
        {
            var azureLocation = (WindowsAzureVirtualMachineLocation)location;
            return _windowsAzureValidationFactory.CreateDuplicatePathValidator(azureLocation);
        }
    }
}
