/*
 * Chooses and builds the validator that checks whether an agent can be exported to a given
 * location. The storage keys its creators by location type, and GetParameterType supplies the
 * runtime type of the location inside the parameters as that key. VMware Workstation gets a path
 * check for the agent. VirtualBox gets an installed check joined with a path check. Azure gets
 * guest settings and UEFI partition checks built from the agent's cached metadata. Each creator
 * re-checks the type with as and hands anything unexpected to DefaultValidator, so a mismatch
 * yields NoLocationCheck rather than a cast exception.
 */
using System;
using System.Collections.Generic;
using Replay.Common.Contracts.Virtualization;
using Replay.Common.Contracts.Virtualization.Azure;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.Export;
using Replay.Core.Contracts.Validation;
using Replay.Core.Implementation.Export.Validation.VirtualBox;
using Replay.Core.Implementation.Export.Validation.VMWare;
using Replay.Core.Implementation.Export.Validation.WindowsAzure;

namespace Replay.Core.Implementation.Export.Validation
{
    /// <summary>
    /// Picks the export validator for an agent by the concrete type of its target location. Only
    /// VMware Workstation, VirtualBox and Azure locations have creators here; the others get the default.
    /// </summary>
    public class AgentExportValidationStorage : ValidatorStorageBase<AgentExportValidationParameters>,
                                                IAgentExportValidationStorage
    {
        /// <summary>
        /// Each of the three factories builds one platform's validators; the agents provider is
        /// used only by the Azure creator, to reach the agent's metadata.
        /// </summary>
        private readonly IVMWareValidationFactory _vmwareValidationFactory;
        private readonly IVirtualBoxValidationFactory _virtualBoxValidationFactory;
        private readonly IWindowsAzureValidationFactory _windowsAzureValidationFactory;
        private readonly IAgentsProvider _agentsProvider;

        public AgentExportValidationStorage(
            IVMWareValidationFactory vmwareValidationFactory,
            IVirtualBoxValidationFactory virtualBoxValidationFactory,
            IWindowsAzureValidationFactory windowsAzureValidationFactory,
            IAgentsProvider agentsProvider)
        {
            _vmwareValidationFactory = vmwareValidationFactory;
            _virtualBoxValidationFactory = virtualBoxValidationFactory;
            _windowsAzureValidationFactory = windowsAzureValidationFactory;
            _agentsProvider = agentsProvider;
        }

        protected override IDictionary<Type, Func<AgentExportValidationParameters, ValidatorBase>> ValidatorCreators
        {
            get
            {
                // A new dictionary is built on every read; its entries are method groups bound to
                // this instance, so they use the factories injected here.
                return new Dictionary<Type, Func<AgentExportValidationParameters, ValidatorBase>>
                    {
                        { typeof(VmwareWorkstationVirtualMachineLocation), CreateVmwareExportValidators },
                        { typeof(VirtualBoxVirtualMachineLocation), CreateVirtualboxExportValidators },
                        { typeof(WindowsAzureVirtualMachineLocation), CreateAzureExportValidators }
                    };
            }
        }

        /// <summary>
        /// The other kinds of location (ESXi, Hyper-V standbys) have no location check here; their fallback passes.
        /// </summary>
        protected override Func<AgentExportValidationParameters, ValidatorBase> DefaultValidator
        {
            // Each call makes a fresh NoLocationCheck and ignores the parameters it is given.
            get { return parameters => new NoLocationCheck(); }
        }

        protected override Type GetParameterType(AgentExportValidationParameters parameter)
        {
            // The runtime type is the key, so a null VirtualMachineLocation throws
            // NullReferenceException here before any creator runs.
            return parameter.VirtualMachineLocation.GetType();
        }

        private ValidatorBase CreateVmwareExportValidators(AgentExportValidationParameters exportValidationParameters)
        {
            var vmLocation = exportValidationParameters.VirtualMachineLocation as VmwareWorkstationVirtualMachineLocation;
            if (vmLocation != null)
            {
                // Only FullTargetPath and the agent id reach the VMware path validator; the rest
                // of the location is not used.
                return _vmwareValidationFactory.CreateVirtualMachinePathValidator(vmLocation.FullTargetPath, exportValidationParameters.AgentId);
            }

            return DefaultValidator(exportValidationParameters);
        }

        private ValidatorBase CreateVirtualboxExportValidators(AgentExportValidationParameters exportValidationParameters)
        {
            var virtualBoxLocation = exportValidationParameters.VirtualMachineLocation as VirtualBoxVirtualMachineLocation;
            if (virtualBoxLocation != null)
            {
                var virtualBoxIsInstalledValidator = _virtualBoxValidationFactory.CreateVirtualBoxInstalledValidator(virtualBoxLocation);
                var virtualMachinePathValidator = _virtualBoxValidationFactory.CreateVirtualMachinePathValidator(virtualBoxLocation, exportValidationParameters.AgentId);

                // Combine joins the installed check and the path check into the one validator
                // returned to the caller.
                return virtualBoxIsInstalledValidator.Combine(virtualMachinePathValidator);
            }

            return DefaultValidator(exportValidationParameters);
        }

        private ValidatorBase CreateAzureExportValidators(AgentExportValidationParameters exportValidationParameters)
        {
            var azureLocation = exportValidationParameters.VirtualMachineLocation as WindowsAzureVirtualMachineLocation;
            if (azureLocation != null)
            {
                var agent = _agentsProvider.AllAgents[exportValidationParameters.AgentId];
                // If the agent has no cached metadata, the Azure checks are skipped and the
                // default validator is returned, because both checks need the OS architecture, OS
                // version and BIOS type it holds.
                var existingMetadata = agent.GetCachedMetadata(false);
                if (existingMetadata != null)
                {
                    var guestMachineSettingsValidator = _windowsAzureValidationFactory.CreateGuestMachineSettingsValidator(existingMetadata.OSArchitecture, existingMetadata.OSVersion);
                    var uefiPartitionValidator = _windowsAzureValidationFactory.CreateUefiPartitionValidator(existingMetadata.BiosType);
                    return guestMachineSettingsValidator.Combine(uefiPartitionValidator);
                }
            }

            return DefaultValidator(exportValidationParameters);
        }

        /// <summary>
        /// Declares nothing of its own, so it behaves exactly as the base ValidatorBase does.
        /// </summary>
        private sealed class NoLocationCheck : ValidatorBase
        {
        }
    }
}
