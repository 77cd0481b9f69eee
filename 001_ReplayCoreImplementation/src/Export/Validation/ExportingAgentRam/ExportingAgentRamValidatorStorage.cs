/*
 * Chooses the RAM validator for an agent export based on the class of its target location, not the
 * class of the configuration. VMware Workstation and ESXi get their own validators built from the
 * RAM size alone. Hyper-V also gets a WMI connection to its server. DefaultValidator gives the
 * base class the plain 1024–65536 MB range check. No entries are registered here for the
 * VirtualBox and Azure location types.
 */
using Replay.Common.Contracts.Virtualization;
using Replay.Common.Contracts.Virtualization.HyperV;
using Replay.Common.Contracts.WmiApi;
using Replay.Core.Contracts.Export;
using Replay.Core.Contracts.Validation;
using System;
using System.Collections.Generic;

namespace Replay.Core.Implementation.Export.Validation.ExportingAgentRam
{
    public class ExportingAgentRamValidatorStorage : ValidatorStorageBase<AgentExportConfiguration>, IExportingAgentRamValidatorStorage
    {
		private readonly IWmiWrapperFactory _wmiWrapperFactory;

		public ExportingAgentRamValidatorStorage(IWmiWrapperFactory wmiWrapperFactory)
        {
            _wmiWrapperFactory = wmiWrapperFactory;
        }
				
		/// <summary>
		/// Keys are location types, matching what GetParameterType returns. The map is rebuilt on
		/// each read.
		/// </summary>
		protected override IDictionary<Type, Func<AgentExportConfiguration, ValidatorBase>> ValidatorCreators
        {
            get
            {
                var creators = new Dictionary<Type, Func<AgentExportConfiguration, ValidatorBase>>();
                creators.Add(typeof(VmwareWorkstationVirtualMachineLocation),
							  (agentExportConfiguration) => new VmwareWorkstationExportingAgentRamValidator(agentExportConfiguration.RamInMegabytes));
				creators.Add(typeof(HyperVVirtualMachineLocation),
							  CreateHyperVValidators);
				creators.Add(typeof(VmwareEsxVirtualMachineLocation),
							  (agentExportConfiguration) => new VmwareEsxExportingAgentRamValidator(agentExportConfiguration.RamInMegabytes));
								 
                return creators;
            }
        }

		protected override Func<AgentExportConfiguration, ValidatorBase> DefaultValidator
		{
			get { return (configuration) => new ExportingAgentRamValidatorBase(configuration.RamInMegabytes); }
		}

        /// <summary>
        /// Dispatch goes by the runtime type of Location. A configuration with a null Location
        /// would throw here.
        /// </summary>
        protected override Type GetParameterType(AgentExportConfiguration parameter)
        {
            return parameter.Location.GetType();
        }
												
		/// <summary>
		/// Opens a WMI wrapper with the Hyper-V server address and credentials, so the validator
		/// can query that host alongside the requested RAM size.
		/// </summary>
		private ValidatorBase CreateHyperVValidators(AgentExportConfiguration configuration)
        {
			var hyperVLocation = configuration.Location as HyperVVirtualMachineLocation;
			var pathWmiWrapper = _wmiWrapperFactory.Create(hyperVLocation.HyperVServerAddress, hyperVLocation.UserName, hyperVLocation.Password, true);

			return new HyperVExportingAgentRamValidator(pathWmiWrapper, configuration.RamInMegabytes);
        }
    }
}
