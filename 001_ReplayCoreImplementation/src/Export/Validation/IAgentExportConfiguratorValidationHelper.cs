/*
 * Declares two void validations: agent RAM within an export configuration, and a virtual machine
 * location checked against a given agent Guid.
 */
using Replay.Common.Contracts.Virtualization;
using System;
using Replay.Core.Contracts.Export;

namespace Replay.Core.Implementation.Export.Validation
{
    public interface IAgentExportConfiguratorValidationHelper
    {
        void ValidateAgentRam(AgentExportConfiguration exportConfiguration);
        void ValidateVirtualMachineLocation(VirtualMachineLocation location, Guid agentId);
    }
}
