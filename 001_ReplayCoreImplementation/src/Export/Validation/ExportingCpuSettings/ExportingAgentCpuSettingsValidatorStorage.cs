/*
 * Picks the CPU settings validator for an agent export from the concrete type of its target
 * location. VMware Workstation and VMware ESX locations get validators built from the typed
 * location, and the ESX one also takes the vSphere service. Hyper-V gets a validator that talks to
 * the host through a WMI wrapper opened with the location's address and credentials.
 * DefaultValidator yields the plain ExportingAgentCpuSettingsValidatorBase.
 */
using System;
using System.Collections.Generic;
using Replay.Common.Contracts.Virtualization;
using Replay.Common.Contracts.Virtualization.HyperV;
using Replay.Common.Contracts.WmiApi;
using Replay.Core.Contracts.Export;
using Replay.Core.Contracts.Validation;
using Replay.Core.Contracts.VSphere;

namespace Replay.Core.Implementation.Export.Validation.ExportingCpuSettings
{
    public class ExportingAgentCpuSettingsValidatorStorage : ValidatorStorageBase<AgentExportConfiguration>,
        IExportingAgentCpuSettingsValidatorStorage
    {
        private readonly IWmiWrapperFactory _wmiWrapperFactory;
        private readonly IVSphereService _vsphereService;

        public ExportingAgentCpuSettingsValidatorStorage(IWmiWrapperFactory wmiWrapperFactory, IVSphereService vsphereService)
        {
            _wmiWrapperFactory = wmiWrapperFactory;
            _vsphereService = vsphereService;
        }

        /// <summary>
        /// Builds a new dictionary on every read, keyed by the exact location type to match
        /// GetParameterType. Each creator casts Location to the key type it was registered under.
        /// </summary>
        protected override IDictionary<Type, Func<AgentExportConfiguration, ValidatorBase>> ValidatorCreators
        {
            get
            {
                Dictionary<Type, Func<AgentExportConfiguration, ValidatorBase>> creators =
                    new Dictionary<Type, Func<AgentExportConfiguration, ValidatorBase>>();

                creators.Add(typeof(VmwareWorkstationVirtualMachineLocation),
                             agentExportConfiguration => new VmwareWorkstationExportingAgentCpuSettingsValidator(agentExportConfiguration,
                                                                                                             (VmwareWorkstationVirtualMachineLocation)agentExportConfiguration.Location));
                creators.Add(typeof(HyperVVirtualMachineLocation), CreateHyperVValidators);
                creators.Add(typeof(VmwareEsxVirtualMachineLocation),
                             agentExportConfiguration => new VmwareEsxExportingAgentCpuSettingsValidation(agentExportConfiguration,
                                                                                                         (VmwareEsxVirtualMachineLocation)agentExportConfiguration.Location, _vsphereService));

                return creators;
            }
        }

        /// <summary>
        /// The base validator never sets MaxVirtualCpuCount, so it stays 0 and only the
        /// power-of-two rules apply: 4 CPUs with 6 cores per CPU passes (6 / 3 = 2), while 6 CPUs
        /// fails (6 &amp; 5 = 4).
        /// </summary>
        protected override Func<AgentExportConfiguration, ValidatorBase> DefaultValidator
        {
            get
            {
                return configuration => new ExportingAgentCpuSettingsValidatorBase(configuration);
            }
        }

        protected override Type GetParameterType(AgentExportConfiguration parameter)
        {
            return parameter.Location.GetType();
        }

        /// <summary>
        /// Uses an as cast, so the location must be a Hyper-V location or reading
        /// HyperVServerAddress throws NullReferenceException.
        /// </summary>
        private ValidatorBase CreateHyperVValidators(AgentExportConfiguration configuration)
        {
            HyperVVirtualMachineLocation location = configuration.Location as HyperVVirtualMachineLocation;
            IWmiWrapper wmi = _wmiWrapperFactory.Create(
                                        location.HyperVServerAddress, location.UserName, location.Password, true);

            return new HyperVExportingAgentCpuSettingsValidator(wmi, configuration);
        }
    }
}
