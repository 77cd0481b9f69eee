/*
 * Chooses how the appliance identifier is read from the virtual machine type in the cached core
 * summary metadata. Hyper-V gets a BiosSerialNumberProvider and ESX gets the VMware-specific
 * EsxBiosSerialNumberProvider, both built on the shared WMI wrapper factory. Each GetProvider call
 * returns a new provider instance, and any other machine type throws
 * NotSupportedVirtualApplianceConfigurationException.
 */
using Replay.Common.Contracts.WmiApi;
using Replay.Core.Contracts.Appliance.Virtual;
using Replay.Core.Contracts.Metadata.Cache;
using System;

namespace Replay.Core.Implementation.Appliance.Virtual
{
    public class VirtualApplianceIdentifierProviderFactory : IVirtualApplianceIdentifierProviderFactory
    {
        private readonly IWmiWrapperFactory _wmiWrapperFactory;
        private readonly IMetadataCacheService _metadataCacheService;

        public VirtualApplianceIdentifierProviderFactory(IWmiWrapperFactory wmiWrapperFactory, IMetadataCacheService metadataCacheService)
        {
            _wmiWrapperFactory = wmiWrapperFactory;
            _metadataCacheService = metadataCacheService;
        }

        public IVirtualApplianceIdentifierProvider GetProvider()
        {
            // The metadata is read on every call rather than cached here, so the next call picks
            // up a change in the cached summary.
            var vmType = _metadataCacheService.GetCoreSummaryMetadata().VirtualMachineType;
            switch (vmType)
            {
                case Common.Contracts.Metadata.VirtualMachineType.HyperV:
                    {
                        return new BiosSerialNumberProvider(_wmiWrapperFactory);
                    }
                case Common.Contracts.Metadata.VirtualMachineType.Esx:
                    {
                        return new Vmware.EsxBiosSerialNumberProvider(_wmiWrapperFactory);
                    }
                default:
                    {
                        throw new NotSupportedVirtualApplianceConfigurationException();
                    }
            }
        }
    }
}
