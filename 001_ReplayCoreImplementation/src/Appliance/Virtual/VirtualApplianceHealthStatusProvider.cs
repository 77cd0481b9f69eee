/*
 * Reports virtual-appliance health on top of the shared base provider. It declares one expected
 * extra volume, builds a provisioning status from the appliance volumes, and builds a hypervisor
 * storage status from the stored account information and storage locations. Provisioning starts at
 * OK. It drops to Error when any volume is invalid, or to Unknown when reading the volumes throws.
 * Storage health checks the account first and asks for storage locations only when an account is
 * configured.
 */
using System;
using System.Linq;
using Replay.Common.Contracts.OperatingSystem.WindowsBackupScheduling;
using Replay.Core.Contracts.Appliance.Health;
using Replay.Core.Contracts.Appliance.Virtual;
using Replay.Core.Contracts.Export;

namespace Replay.Core.Implementation.Appliance.Virtual
{
    /// <summary>
    /// The virtual appliance health status provider
    /// </summary>
    public sealed class VirtualApplianceHealthStatusProvider : ApplianceHealthStatusProviderBase
    {
        /// <summary>
        /// To add the storage accounts volume
        /// </summary>
        private const int ExpectedAdditionalVolumesCountOnVirtual = 1;
        /// <summary>
        /// Source of the stored hypervisor account and of the storage locations, which it
        /// revalidates on each read.
        /// </summary>
        private readonly IHypervisorAccountInformationProvider _accountInformationProvider;
        private readonly IVirtualApplianceService _applianceService;

        /// <summary>
        /// Initializes a new instance of the <see cref="VirtualApplianceHealthStatusProvider"/> class.
        /// </summary>
        /// <param name="applianceService">The virtual appliance service.</param>
        /// <param name="windowsBackupTaskSchedulerService">The Windows backup task scheduler service.</param>
        /// <param name="exportSchedulerService">The Export scheduler service.</param>
        /// <param name="accountInformationProvider">The hypervisor account information provider.</param>
        public VirtualApplianceHealthStatusProvider(IVirtualApplianceService applianceService, IWindowsBackupTaskSchedulerService windowsBackupTaskSchedulerService, IExportSchedulerService exportSchedulerService, IHypervisorAccountInformationProvider accountInformationProvider) 
            : base(windowsBackupTaskSchedulerService, exportSchedulerService)
        {
            _accountInformationProvider = accountInformationProvider;
            _applianceService = applianceService;
        }

        #region Overrides of ApplianceHealthStatusProviderBase

        /// <summary>
        /// Gets the number of additional volumes.
        /// </summary>
        protected override int ExpectedAdditionalVolumesCount
        {
            get
            {
                return ExpectedAdditionalVolumesCountOnVirtual;
            }
        }

        /// <summary>
        /// Gets the environment specific health statuses.
        /// </summary>
        protected override ApplianceHealthStatus GetEnvironmentSpecificHealthStatuses()
        {
            var healthStatus = new VirtualApplianceHealthStatus
            {
                HypervisorStorageHealth = GetHypervisorStorageHealthStatus()
            };

            return healthStatus;
        }

        /// <summary>
        /// Gets the provisioning health status.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "We handle the exceptions by assigning the Unknown status")]
        protected override ProvisioningHealthStatus GetProvisioningHealthStatus()
        {
            // Defaults to OK, so an empty volume list, where Any finds nothing, also reports OK.
            var provisioningHealthStatus = new ProvisioningHealthStatus { Status = HealthStatus.OK };

            try
            {
                var volumes = _applianceService.GetApplianceVolumes();
                if (volumes.Any(v => !v.IsValid))
                {
                    provisioningHealthStatus.Status = HealthStatus.Error;
                }
            }
            catch (Exception ex)
            {
                // Any failure, including one thrown by the appliance service, is logged at debug
                // level and mapped to Unknown rather than propagated to the caller.
                Logger.DebugException(ex, "Failed to get provisioning status");
                provisioningHealthStatus.Status = HealthStatus.Unknown;
            }

            return provisioningHealthStatus;
        }

        /// <summary>
        /// Gets the hypervisor storage health status.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1024:UsePropertiesWhereAppropriate", Justification = "Too heavy for a property")]
        private HypervisorStorageHealthStatus GetHypervisorStorageHealthStatus()
        {
            var status = HealthStatus.OK;
            // A null account yields AccountConfigurationError and skips the storage-location query
            // entirely.
            var accountInformation = _accountInformationProvider.GetHypervisorAccountInformation();
            if (accountInformation == null)
            {
                status = HealthStatus.AccountConfigurationError;
            }
            else
            {
                // This call reads the configuration and runs the validation chain for every
                // location, which is why this method is not a property.
                var storageLocations = _accountInformationProvider.GetAvailableStorageLocations();
                // Only a null or empty collection decides the status here; a collection whose
                // locations all come back with IsValid false still leaves the status at OK.
                if (storageLocations == null || !storageLocations.Any())
                {
                    status = HealthStatus.Error;
                }
            }

            // Example: account set with two locations gives OK; account set with zero locations
            // gives Error; no account gives AccountConfigurationError.
            var healthStatus = new HypervisorStorageHealthStatus { Status = status };
            return healthStatus;
        }

        #endregion
    }
}
