using Replay.Common.Constants;
using Replay.Core.Contracts.Appliance.Ftbu;
using Replay.Core.Implementation.Appliance.Virtual;
using System.ComponentModel.DataAnnotations;

namespace Replay.Core.Implementation.Appliance.Ftbu
{
    /// <summary>
    /// Each member's Display name is a resource key looked up in ApplianceLocalization, so renaming
    /// a key requires a matching resource entry. The explicit values keep each action's number
    /// fixed if members are reordered.
    /// </summary>
    internal enum FtbuPostProtectionAction
    {
        /// <summary>
        /// The key matches the member name, as for the other actions.
        /// </summary>
        [Display(Name = "SetSqlCredentialsAndNightlyJobs", ResourceType = typeof(ApplianceLocalization))]
        SetSqlCredentialsAndNightlyJobs = 0,
        [Display(Name = "AddAgentsToReplication", ResourceType = typeof(ApplianceLocalization))]
        AddAgentsToReplication = 1,
        [Display(Name = "SetAgentsExportConfigurations", ResourceType = typeof(ApplianceLocalization))]
        SetAgentsExportConfigurations = 2
    }

    /// <summary>
    /// Represents an entity that creates provisioning plans for FTBU
    /// </summary>
    public interface IProvisioningPlanner
    {
        /// <summary>
        /// Generates a provisioning plan for the specified provisioning type request
        /// </summary>
        /// <param name="provisioningPlanParameters">The provisioning plan parameters.</param>
        ProvisioningPlanInternal GenerateProvisioningPlan(ProvisioningPlanParametersBase provisioningPlanParameters);
    }
}
