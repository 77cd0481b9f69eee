/*
 * Contract of the service that deploys, upgrades and removes the agent on remote machines.
 * DeployAgents returns a Guid, while SetInstallationProgress and GetInstallationStatus store and
 * read progress keyed by a job id.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Replay.Common.Contracts.Metadata.System;
using Replay.Common.Contracts.WmiApi.Services;
using Replay.Reporting.Contracts;
using Replay.ServiceHost.Contracts.Services;

namespace Replay.Core.Contracts.PushInstall
{
    /// <summary>
    /// Deploys, upgrades and removes the agent on remote machines.
    /// </summary>
    public interface IPushInstallService : IConfigurableService<PushInstallServiceConfiguration>
    {
        string AgentImagePath { get; }

        string PushInstallImagePath { get; }

        Version DeployAgentVersion { get; }

        PushInstallServiceConfiguration Configuration { get; set; }

        void SetInstallationProgress(Guid jobId, DeployStatus status);

        /// <summary>
        /// Decides from an old product code and the installed version whether a remove step is
        /// needed, which matches the RemoveOldAgentProduct flag of DeployAction.
        /// </summary>
        bool IsRemoveAgentProductRequired(string removeProductId, Version installedProductVersion);

        Guid DeployAgents(PushInstallRequest request, CancellationToken cancellationToken);

        /// <summary>
        /// Both this method and GetMachineOS report the machine's OperatingSystemFamily.
        /// </summary>
        OperatingSystemFamily ValidateMachine(MachineInfo machine);

        OperatingSystemFamily GetMachineOS(MachineInfo machine);

        JobStatus GetInstallationStatus(Guid jobId);

        IEnumerable<ProductInfo> GetInstalledProducts(MachineInfo machine);

        UpgradePreconditions GetUpgradePreconditions(MachineInfo machine);

        void StartAgentService(MachineInfo machine);

        /// <summary>
        /// Takes an operating system family, so the latest available version is looked up
        /// separately for each family.
        /// </summary>
        Version DetermineLatestAvailableVersion(OperatingSystemFamily operatingSystemFamily);
    }
}
