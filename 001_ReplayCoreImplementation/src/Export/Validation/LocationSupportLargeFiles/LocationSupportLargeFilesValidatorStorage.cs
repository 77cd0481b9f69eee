/*
 * Supplies the large files validator for an export target by its location type. VMware Workstation
 * and Hyper-V each get their own validator, built fresh with this storage's dependencies. Only
 * these two types have entries, and no default is overridden here, so any other location gets
 * whatever ValidatorStorageBase provides.
 */
using System;
using System.Collections.Generic;
using Replay.Common.Contracts.Virtualization;
using Replay.Common.Contracts.Virtualization.HyperV;
using Replay.Common.Contracts.WmiApi;
using Replay.Common.Implementation.NetworkAccess;
using Replay.Common.Implementation.Utilities;
using Replay.Core.Contracts.Validation;

namespace Replay.Core.Implementation.Export.Validation.LocationSupportLargeFiles
{
    public class LocationSupportLargeFilesValidatorStorage : ValidatorStorageBase<VirtualMachineLocation>, ILocationSupportLargeFilesValidatorStorage
    {
        private readonly INetworkShareMapper _networkShareMapper;
        private readonly IDiskInformation _diskInformation;
        private readonly IWmiWrapperFactory _wmiWrapperFactory;
        private readonly INetworkHelper _networkHelper;

        public LocationSupportLargeFilesValidatorStorage(
            INetworkShareMapper networkShareMapper,
            IDiskInformation diskInformation,
            IWmiWrapperFactory wmiWrapperFactory,
            INetworkHelper networkHelper)
        {
            _networkShareMapper = networkShareMapper;
            _diskInformation = diskInformation;
            _wmiWrapperFactory = wmiWrapperFactory;
            _networkHelper = networkHelper;
        }

        #region Overrides of ValidatorStorageBase<VirtualMachineLocation>

        /// <summary>
        /// Each lambda casts its argument to the type of its own key, which holds as long as the
        /// argument's runtime type was the one looked up. The network share mapper is used only for
        /// VMware, and the WMI factory and network helper only for Hyper-V.
        /// </summary>
        protected override IDictionary<Type, Func<VirtualMachineLocation, ValidatorBase>> ValidatorCreators =>
            new Dictionary<Type, Func<VirtualMachineLocation, ValidatorBase>>
            {
                {
                    typeof(VmwareWorkstationVirtualMachineLocation),
                    location => new VMWareLocationSupportLargeFilesValidator(_networkShareMapper, _diskInformation, (VmwareWorkstationVirtualMachineLocation)location)
                },
                {
                    typeof(HyperVVirtualMachineLocation),
                    location => new HyperVLocationSupportLargeFilesValidator(_diskInformation, _wmiWrapperFactory, (HyperVVirtualMachineLocation)location, _networkHelper)
                }
            };

        #endregion
    }
}
