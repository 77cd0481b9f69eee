/*
 * Drives the appliance's first-time setup. It accepts the EULA, marks setup done, forces the setup
 * job and reports its status and state, and turns the setup web pages on and off. It also reports
 * the volume types found, the provisioning plans and the volume layouts. Through
 * IConfigurableService<FtbuConfiguration>, its stored state is an FtbuConfiguration.
 */
using System;
using System.Collections.Generic;
using Replay.Common.Contracts.Appliance;
using Replay.Common.Contracts.Appliance.Provisioning;
using Replay.Core.Contracts.Appliance.Ftbu.DataServices;
using Replay.Reporting.Contracts;
using Replay.ServiceHost.Contracts.Services;

namespace Replay.Core.Contracts.Appliance.Ftbu
{
    /// <summary>
    /// The appliance's first-time setup (FTBU): its stored state, its web pages, its setup job, the volumes found and the
    /// provisioning plan offered.
    /// </summary>
    public interface IFtbuApplianceService : IConfigurableService<FtbuConfiguration>
    {
        event EventHandler FtbuConfigured;

        Uri FtbuBaseServiceAddress { get; }

        /// <summary>
        /// The property is settable, so a caller can record that a restart is needed as well as
        /// read it.
        /// </summary>
        bool IsHostRebootRequired { get; set; }

        void AcceptEula();

        void MarkFtbuConfigured();

        void MarkFtbuConfiguredInRestoreMode();

        void ForceBasicFtbuSetup(BasicFtbuSetupRequest ftbuSetupRequest);

        JobStatus ReadFtbuSetupJobStatus();

        BasicFtbuSetupJobState GetBasicFtbuSetupJobState();

        void EnableFtbuWeb(string physicalPath);

        void DisableFtbuWeb();

        ApplianceVolumeTypes GetExistingVolumeTypes();

        FtbuExecutionModeDetails GetFtbuExecutionModeDetails();

        ProvisioningPlan GetDefaultProvisioningPlan();

        /// <summary>
        /// ProvisioningPlanRequest has no members of its own, so the caller's choices travel in a
        /// derived type.
        /// </summary>
        ProvisioningPlan GetCustomProvisioningPlan(ProvisioningPlanRequest request);

        IEnumerable<ProvisioningVolumeBase> GetProvisioningVolumesConfiguration(ApplianceVolumeTypes volumeType);
    }
}
