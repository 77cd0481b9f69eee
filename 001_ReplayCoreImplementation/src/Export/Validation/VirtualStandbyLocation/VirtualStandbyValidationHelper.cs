/*
 * Takes a requested export folder and compares it with the folder that each other protected
 * agent's virtual standby writes to. If one matches, it throws an ExportException that names the
 * agent already using that folder. Only VMware Workstation and VirtualBox standby locations yield
 * a folder. Agents with no export configuration or no location are passed over. An empty requested
 * location is accepted without any lookup.
 */
using System;
using System.Linq;
using Replay.Common.Contracts.Virtualization;
using Replay.Common.WhiteLabeling.Contracts;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.Export;
using Replay.Localization.Base.Contracts;

namespace Replay.Core.Implementation.Export.Validation.VirtualStandbyLocation
{
    /// <summary>
    /// Refuses a virtual machine folder that the virtual standby (continuous export) of another machine already writes
    /// to: two machines exported to one folder would overwrite each other's disks.
    /// </summary>
    public class VirtualStandbyValidationHelper : IVirtualStandbyValidationHelper
    {
        private readonly IAgentsProvider _agentsProvider;
        private readonly IWhiteLabelingService _whiteLabelingService;

        public VirtualStandbyValidationHelper(IAgentsProvider agentsProvider, IWhiteLabelingService whiteLabelingService)
        {
            _agentsProvider = agentsProvider;
            _whiteLabelingService = whiteLabelingService;
        }

        /// <summary>
        /// A null or empty location returns at once. agentId is the agent being configured. It is
        /// left out of the loop, so its own current standby folder never counts as a conflict.
        /// </summary>
        public void ValidateVirtualStandbyLocation(string location, Guid agentId)
        {
            if (string.IsNullOrEmpty(location))
            {
                return;
            }

            // Only ProtectedAgents are scanned, and the list is read at call time on every
            // validation. The first match throws, so at most one conflicting agent is named.
            foreach (var agent in _agentsProvider.ProtectedAgents.Values.Where(a => a.Id != agentId))
            {
                AgentExportConfiguration exportConfiguration = agent.Configuration.OfExport.Get();
                if (exportConfiguration == null || exportConfiguration.Location == null)
                {
                    continue;
                }

                string standbyPath = GetVirtualMachineFolder(exportConfiguration.Location);
                // Trailing backslashes and forward slashes are trimmed on both sides before an
                // ordinal case-insensitive compare. For example, C:\VMs\Web\ and c:\vms\web/
                // match. Beyond that, paths are compared exactly as written.
                if (standbyPath != null && string.Equals(standbyPath.TrimEnd('\\', '/'), location.TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase))
                {
                    // The message is filled with the requested location, the agent product name
                    // from white labeling, and the conflicting agent's display name, using the
                    // export localization culture.
                    throw new ExportException(SafeFormatter.Format(ExportLocalization.Culture, ExportLocalization.ExportToTheSameLocationForAnotherAgentIsAlreadyExists,
                        location, _whiteLabelingService.WhiteLabelingInfo.AgentProductName, agent.DisplayName));
                }
            }
        }

        /// <summary>
        /// The folder a virtual standby writes its machine to, for the targets that are a folder.
        /// </summary>
        private static string GetVirtualMachineFolder(VirtualMachineLocation location)
        {
            // Any location type other than these two gives null, and the caller then skips that
            // agent.
            var workstationLocation = location as VmwareWorkstationVirtualMachineLocation;
            if (workstationLocation != null)
            {
                return workstationLocation.FullTargetPath;
            }

            var virtualBoxLocation = location as VirtualBoxVirtualMachineLocation;
            return virtualBoxLocation != null ? virtualBoxLocation.FullTargetPath : null;
        }
    }
}
