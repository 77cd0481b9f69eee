/*
 * Gives the agent export configurator two checks. Each asks a storage for the validator that fits
 * its input and runs it at once. RAM is judged from the whole export configuration, and the target
 * location is judged together with the agent it belongs to.
 */
using System;
using Replay.Common.Contracts.Virtualization;
using Replay.Core.Contracts.Export;
using Replay.Core.Implementation.Export.Validation.ExportingAgentRam;

namespace Replay.Core.Implementation.Export.Validation
{
    public class AgentExportConfiguratorValidationHelper : IAgentExportConfiguratorValidationHelper
    {
        private readonly IExportingAgentRamValidatorStorage _exportingAgentRamValidatorStorage;
        private readonly IAgentExportValidationStorage _agentExportValidationStorage;

        public AgentExportConfiguratorValidationHelper(
            IExportingAgentRamValidatorStorage exportingAgentRamValidatorStorage,
            IAgentExportValidationStorage agentExportValidationStorage)
        {
            _exportingAgentRamValidatorStorage = exportingAgentRamValidatorStorage;
            _agentExportValidationStorage = agentExportValidationStorage;
        }

        public void ValidateAgentRam(AgentExportConfiguration exportConfiguration)
        {
            var validator = _exportingAgentRamValidatorStorage.GetValidator(exportConfiguration);
            validator.Validate();
        }

        public void ValidateVirtualMachineLocation(VirtualMachineLocation location, Guid agentId)
        {
            // The location and agent id travel together because the Azure creator in
            // AgentExportValidationStorage looks up the agent by this id to read its cached
            // metadata.
            var parameters = new AgentExportValidationParameters
            {
                AgentId = agentId, VirtualMachineLocation = location
            };
            var validator = _agentExportValidationStorage.GetValidator(parameters);
            validator.Validate();
        }
    }
}
