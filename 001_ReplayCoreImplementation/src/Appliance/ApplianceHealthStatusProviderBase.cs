/*
 * Builds an appliance health report by taking the environment-specific statuses from a subclass
 * and then adding bare metal restore, virtual machine management and provisioning health for each
 * feature the appliance model enables. Bare metal restore health is computed on each call from
 * Windows Server Backup feature, last job and schedule checks, folded into one status. Virtual
 * machine management health is served from a volatile cache that a background task refreshes. Each
 * read returns the previous result and starts a new refresh if none is running, so the first read
 * after construction reports Unknown. Failures in either computed check are logged at debug level
 * and reported as Unknown rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Replay.Common.Contracts.Appliance;
using Replay.Common.Contracts.CollectionAlgorithms;
using Replay.Common.Contracts.CollectionDataContracts;
using Replay.Common.Contracts.OperatingSystem.WindowsBackupScheduling;
using Replay.Common.Contracts.OperatingSystem.WindowsBackupScheduling.WindowsBackupContracts;
using Replay.Common.Contracts.Virtualization;
using Replay.Common.Contracts.Virtualization.HyperV;
using Replay.Core.Contracts.Appliance.Health;
using Replay.Core.Contracts.Export;
using Replay.Core.Contracts.Export.VirtualStandbyTarget;
using Replay.Logging;

namespace Replay.Core.Implementation.Appliance
{
    /// <summary>
    /// A base implementation of <see cref="IApplianceHealthStatusProvider"/>, containing generic health calculations.
    /// </summary>
    public abstract class ApplianceHealthStatusProviderBase : IApplianceHealthStatusProvider
    {
        #region Fields

        private readonly ILogger _logger;

        private readonly IWindowsBackupTaskSchedulerService _windowsBackupTaskSchedulerService;

        private readonly IExportSchedulerService _exportSchedulerService;

        /// <summary>
        /// Guards creation of the refresh task so concurrent callers start at most one.
        /// </summary>
        private readonly object _taskLock;

        private Task _virtualMachineManagementHealthStatusTask;

        /// <summary>
        /// Written by the background refresh task and read by request threads; volatile so a reader
        /// sees the most recently stored status reference.
        /// </summary>
        private volatile VirtualMachineManagementHealthStatus _virtualMachineManagementHealthStatusCache;

        #endregion Fields

        #region Abstract Properties

        /// <summary>
        /// Minimum count of additional volumes a backup schedule must include before it is Healthy
        /// rather than Warning.
        /// </summary>
        protected abstract int ExpectedAdditionalVolumesCount { get; }

        #endregion Abstract Properties

        #region Properties

        protected ILogger Logger
        {
            get { return _logger; }
        }

        #endregion Properties

        #region Constructors

        protected ApplianceHealthStatusProviderBase(
            IWindowsBackupTaskSchedulerService windowsBackupTaskSchedulerService,
            IExportSchedulerService exportSchedulerService)
        {
            _logger = LoggerFactory.Instance.GetCurrentClassLogger();

            _taskLock = new object();
            _virtualMachineManagementHealthStatusTask = null;
            // Seeded with Unknown so the first health read has a value before any refresh has
            // finished.
            _virtualMachineManagementHealthStatusCache = new VirtualMachineManagementHealthStatus
            {
                Status = HealthStatus.Unknown,
            };

            _windowsBackupTaskSchedulerService = windowsBackupTaskSchedulerService;
            _exportSchedulerService = exportSchedulerService;
        }

        #endregion Constructors

        #region Methods

        /// <summary>
        /// Retrieves the current health status according to the appliance type.
        /// </summary>
        /// <returns>The current Health status.</returns>
        public ApplianceHealthStatus GetApplianceHealthStatus()
        {
            var healthStatus = GetEnvironmentSpecificHealthStatuses();

            if (ApplianceModelConfiguration.IsBmrEnabled)
            {
                healthStatus.BareMetalRestoreHealth = GetBareMetalRestoreHealthStatus();
            }

            if (ApplianceModelConfiguration.IsVirtualMachineManagementEnabled)
            {
                // The cached value is attached before the refresh starts, so this report carries
                // the result of an earlier refresh, not the one started below.
                healthStatus.VirtualMachineManagementHealth = _virtualMachineManagementHealthStatusCache;

                UpdateVirtualMachineManagementHealthStatus();
            }

            if (ApplianceModelConfiguration.IsProvisioningEnabled)
            {
                healthStatus.ProvisioningHealth = GetProvisioningHealthStatus();
            }
            
            return healthStatus;
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1024:UsePropertiesWhereAppropriate", Justification = "Too heavy for a property")]
        protected abstract ApplianceHealthStatus GetEnvironmentSpecificHealthStatuses();

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1024:UsePropertiesWhereAppropriate", Justification = "Too heavy for a property")]
        protected virtual BareMetalRestoreHealthStatus GetBareMetalRestoreHealthStatus()
        {
            return GetWindowsBackupHealthStatus();
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1024:UsePropertiesWhereAppropriate", Justification = "Too heavy for a property")]
        protected abstract ProvisioningHealthStatus GetProvisioningHealthStatus();

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "We handle the exceptions by assigning the Unknown status")]
        private BareMetalRestoreHealthStatus GetWindowsBackupHealthStatus()
        {
            var healthStatus = new BareMetalRestoreHealthStatus();

            try
            {
                var windowsFeatureStatus = HealthStatus.Unknown;

                var lastWindowsBackupJobStatus = HealthStatus.Unknown;

                var windowsBackupScheduleStatus = HealthStatus.Unknown;

                // By De Morgan this reduces to: virtual appliance, or model E500, E600, EX50 or
                // X304. Only those run the Windows Backup checks; any other physical model is
                // reported as fully Healthy.
                if (!(!ApplianceModelConfiguration.IsVirtualAppliance
                     && ApplianceModelConfiguration.ModelType != ModelType.E500
                     && ApplianceModelConfiguration.ModelType != ModelType.E600
                     && ApplianceModelConfiguration.ModelType != ModelType.EX50)
                    || ApplianceModelConfiguration.ModelType == ModelType.X304)
                {
                    var windowsServerBackupFeatureDetails = _windowsBackupTaskSchedulerService.GetWindowsServerBackupFeatureDetails();
                    // A feature state not listed here leaves the status at Unknown.
                    switch (windowsServerBackupFeatureDetails.Status)
                    {
                        case WindowsServerBackupFeatureInstallationStatus.Installed:
                        case WindowsServerBackupFeatureInstallationStatus.InstallPending:
                            windowsFeatureStatus = HealthStatus.Healthy;
                            break;

                        case WindowsServerBackupFeatureInstallationStatus.RemovePending:
                            windowsFeatureStatus = HealthStatus.Warning;
                            break;

                        case WindowsServerBackupFeatureInstallationStatus.NotInstalled:
                        case WindowsServerBackupFeatureInstallationStatus.UnknownState:
                            windowsFeatureStatus = HealthStatus.Error;
                            break;
                    }

                    var windowsBackupJobStatus = _windowsBackupTaskSchedulerService.GetLastBackupJob();
                    // A missing last job counts as Healthy; only a job with a non-empty error
                    // description gives Warning.
                    if (windowsBackupJobStatus != null && !string.IsNullOrEmpty(windowsBackupJobStatus.ErrorDescription))
                    {
                        lastWindowsBackupJobStatus = HealthStatus.Warning;
                    }
                    else
                    {
                        lastWindowsBackupJobStatus = HealthStatus.Healthy;
                    }

                    var windowsBackupScheduleConfiguration = _windowsBackupTaskSchedulerService.GetSchedulingConfiguration();
                    // && binds tighter than ||. The result is Error when there is no
                    // configuration, or when it is the default one and names no target volume.
                    if (windowsBackupScheduleConfiguration == null || windowsBackupScheduleConfiguration.IsDefaultConfiguration
                        && string.IsNullOrEmpty(windowsBackupScheduleConfiguration.BackupConfiguration.TargetBackupVolume))
                    {
                        windowsBackupScheduleStatus = HealthStatus.Error;
                    }
                    else
                    {
                        // A configured schedule is only Healthy when it is a BMR backup, includes
                        // system state, and lists at least ExpectedAdditionalVolumesCount
                        // additional volumes; failing any one gives Warning.
                        if (!windowsBackupScheduleConfiguration.BackupConfiguration.IsBmrBackup
                            || !windowsBackupScheduleConfiguration.BackupConfiguration.IsSystemState
                            || windowsBackupScheduleConfiguration.BackupConfiguration.AdditionalVolumesToInclude.Count < ExpectedAdditionalVolumesCount)
                        {
                            windowsBackupScheduleStatus = HealthStatus.Warning;
                        }
                        else
                        {
                            windowsBackupScheduleStatus = HealthStatus.Healthy;
                        }
                    }
                }
                else
                {
                    lastWindowsBackupJobStatus = HealthStatus.Healthy;
                    windowsFeatureStatus = HealthStatus.Healthy;
                    windowsBackupScheduleStatus = HealthStatus.Healthy;
                }

                var statuses = new List<HealthStatus>() { lastWindowsBackupJobStatus, windowsBackupScheduleStatus, windowsFeatureStatus };
                // A Warning or Erroneous entry forces Warning. Otherwise the highest value by
                // HealthStatus's declared order wins, so whether Error or Unknown outranks
                // Healthy, for example in Healthy, Healthy, Error, depends on that enum's
                // ordering.
                healthStatus.Status = statuses.Any(s => s == HealthStatus.Warning || s == HealthStatus.Erroneous) ? HealthStatus.Warning : statuses.Max();
            }
            catch (Exception ex)
            {
                Logger.DebugException(ex, "Failed to get Rapid Appliance Self Recovery status");
                // Any exception from the backup scheduler service turns the whole bare metal
                // restore result into Unknown instead of failing the report.
                healthStatus.Status = HealthStatus.Unknown;
            }
          
            return healthStatus;
        }

        private void UpdateVirtualMachineManagementHealthStatus()
        {
            // Double-checked: the unlocked test skips the lock while a refresh is still running,
            // and the test inside the lock stops two callers that both saw a finished task from
            // each starting one.
            if (_virtualMachineManagementHealthStatusTask == null || _virtualMachineManagementHealthStatusTask.IsCompleted)
            {
                lock (_taskLock)
                {
                    if (_virtualMachineManagementHealthStatusTask == null || _virtualMachineManagementHealthStatusTask.IsCompleted)
                    {
                        // The caller does not wait; the result only appears in the cache for later
                        // reads. GetVirtualMachineManagementHealthStatus catches its own
                        // exceptions, so a failed refresh stores Unknown.
                        _virtualMachineManagementHealthStatusTask = Task.Factory.StartNew(() =>
                        {
                            var virtualMachineManagementHealthStatus = GetVirtualMachineManagementHealthStatus();
                            _virtualMachineManagementHealthStatusCache = virtualMachineManagementHealthStatus;
                        });
                    }
                }
            }
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "We handle the exceptions by assigning the Unknown status")]
        private VirtualMachineManagementHealthStatus GetVirtualMachineManagementHealthStatus()
        {
            var healthStatus = new VirtualMachineManagementHealthStatus();

            try
            {
                // Export configurations for every agent are fetched, then only those targeting
                // Hyper-V or VMware ESX locations are kept.
                var agentsExportConfigurations = _exportSchedulerService.GetAllAgentsExportConfiguration(null);
                
                var hyperVAgentsExportConfigurations = agentsExportConfigurations
                    .Where(vs => vs.Location is HyperVVirtualMachineLocation || vs.Location is VmwareEsxVirtualMachineLocation)
                    .ToList();

                // With no such configurations the checks are skipped and the status is Healthy.
                if (hyperVAgentsExportConfigurations.Any())
                {
                    // A failed last export on any standby takes precedence and returns Warning
                    // without querying hypervisor reachability.
                    if (hyperVAgentsExportConfigurations.Any(
                            vs => vs.VirtualStandbyStatus != null
                                  && vs.VirtualStandbyStatus.LastExportStatus == Replay.Reporting.Contracts.JobStatus.Failed))
                    {
                        healthStatus.Status = HealthStatus.Warning;
                        return healthStatus;
                    }

                    var agentIds = hyperVAgentsExportConfigurations.Select(vs => vs.AgentId.ToString());
                    var stringCollection = new StringCollection();
                    stringCollection.AddRange(agentIds);

                    var virtualStandbyTargetStatuses = _exportSchedulerService.GetAgentVirtualStandbyTargetStatus(stringCollection);

                    // Any target whose hypervisor is not Reachable gives Error.
                    if (virtualStandbyTargetStatuses.Any(s => s.HypervisorStatus != HypervisorStatus.Reachable))
                    {
                        healthStatus.Status = HealthStatus.Error;
                        return healthStatus;
                    }
                }

                healthStatus.Status = HealthStatus.Healthy;
               
            }
            catch (Exception ex)
            {
                Logger.DebugException(ex, "Failed to get Virtual Machine Management status");
                healthStatus.Status = HealthStatus.Unknown;
            }

            return healthStatus;
        }
        
        #endregion Methods
    }
}
