/*
 * Supplies the physical-appliance parts of the health checks defined by
 * ApplianceHealthStatusProviderBase through protected overrides, and passes the Windows backup and
 * export scheduler services on to that base. Bare-metal-restore status merges the base result with
 * the state of the recovery USB key. Provisioning status flags invalid appliance volumes. The
 * environment-specific status bundles two checks: a disk-subsystem check built from the OpenManage
 * client and a hardware check built from storage metadata. Most checks catch a failed query, log
 * it and report HealthStatus.Unknown instead of throwing, so one broken source does not stop the
 * others from reporting.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Replay.Core.Contracts.Appliance.Bmr;
using Replay.Core.Contracts.Appliance.Health;
using Replay.Core.Contracts.Appliance.Physical;

namespace Replay.Core.Implementation.Appliance.Physical
{
    /// <summary>
    /// Provides physical appliance health status
    /// </summary>
    public sealed class PhysicalApplianceHealthStatusProvider : ApplianceHealthStatusProviderBase
    {
        private const int ExpectedAdditionalVolumesCountOnPhysical = 2;
        private readonly IBmrUsbKeyService _bmrUsbKeyService;
        private readonly Replay.Core.Contracts.Appliance.Physical.IPhysicalApplianceService _applianceService;
        private readonly Common.Contracts.Appliance.Physical.StorageObjects.IOpenManageCommunicationClient _openManageCommunicationClient;
        private readonly Common.Contracts.Appliance.Physical.StorageMetadata.IPhysicalApplianceMetadataService _physicalApplianceMetadataService;

        /// <summary>
        /// Creates a new instance of <see cref="PhysicalApplianceHealthStatusProvider"/>
        /// </summary>
        /// <param name="bmrUsbKeyService"><see cref="IBmrUsbKeyService"/> dependency</param>
        /// <param name="applianceService"><see cref="IPhysicalApplianceService"/> dependency</param>
        /// <param name="openManageCommunicationClient"><see cref="IOpenManageCommunicationClient"/> dependency</param>
        /// <param name="physicalApplianceMetadataService"><see cref="IPhysicalApplianceMetadataService"/> dependency</param>
        /// <param name="windowsBackupTaskSchedulerService"><see cref="Replay.Common.Contracts.OperatingSystem.WindowsBackupScheduling.IWindowsBackupTaskSchedulerService"/> dependency</param>
        /// <param name="exportSchedulerService"><see cref="IExportSchedulerService"/> dependency</param>
        public PhysicalApplianceHealthStatusProvider(IBmrUsbKeyService bmrUsbKeyService, IPhysicalApplianceService applianceService, Common.Contracts.Appliance.Physical.StorageObjects.IOpenManageCommunicationClient openManageCommunicationClient, Common.Contracts.Appliance.Physical.StorageMetadata.IPhysicalApplianceMetadataService physicalApplianceMetadataService, Common.Contracts.OperatingSystem.WindowsBackupScheduling.IWindowsBackupTaskSchedulerService windowsBackupTaskSchedulerService, Replay.Core.Contracts.Export.IExportSchedulerService exportSchedulerService)
            : base(windowsBackupTaskSchedulerService, exportSchedulerService)
        {
            _bmrUsbKeyService = bmrUsbKeyService;
            _applianceService = applianceService;
            _openManageCommunicationClient = openManageCommunicationClient;
            _physicalApplianceMetadataService = physicalApplianceMetadataService;
        }

        /// <summary>
        /// Gets expected additional volumes count. Doesn't include the OS volume.
        /// </summary>
        protected override int ExpectedAdditionalVolumesCount
        {
            get { return ExpectedAdditionalVolumesCountOnPhysical; }
        }

        /// <summary>
        /// Each call runs both checks anew, with nothing cached. Each check returns its own Unknown
        /// status when fetching its data throws, so one failing source leaves the other's result
        /// intact.
        /// </summary>
        protected override ApplianceHealthStatus GetEnvironmentSpecificHealthStatuses()
        {
            return new PhysicalApplianceHealthStatus
            {
                DisksSubsystemHealth = GetDisksSubsystemHealthStatus(),
                ApplianceHardwareHealth = GetApplianceHardwareHealthStatus()
            };
        }


        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes",Justification = "We handle the exceptions by assigning the Unknown status")]
        protected override BareMetalRestoreHealthStatus GetBareMetalRestoreHealthStatus()
        {
            // This call sits outside the try block, so an exception from the base implementation
            // propagates instead of becoming Unknown. The returned object is then updated in
            // place.
            var status = base.GetBareMetalRestoreHealthStatus();
            try
            {
                // Any USB key state not listed in the switch below keeps this Unknown value, and
                // that value still takes part in the merge.
                var bmrHealthStatus = Contracts.Appliance.Health.HealthStatus.Unknown;
                var bmrUsbDetails = _bmrUsbKeyService.ObtainBmrUsbKeyDetails();
                switch (bmrUsbDetails.State)
                {
                    // These states all count as Online: a missing, unformattable, unsupported,
                    // full or empty key does not degrade health here. Only a missing Windows BMR
                    // installation raises a Warning.
                    case CreateBmrUsbKeyState.NoUsbFound:
                    case CreateBmrUsbKeyState.FailedToFormat:
                    case CreateBmrUsbKeyState.DoesntSupportStreamSkipMode:
                    case CreateBmrUsbKeyState.LowSpace:
                    case CreateBmrUsbKeyState.EmptyDetails:
                        bmrHealthStatus = Contracts.Appliance.Health.HealthStatus.Online;
                        break;

                    case CreateBmrUsbKeyState.WindowsBmrNotInstalled:
                        bmrHealthStatus = Contracts.Appliance.Health.HealthStatus.Warning;
                        break;
                }

                // Critical or Error from either source forces Critical. Otherwise the status with
                // the higher underlying HealthStatus value wins, so the result follows the enum's
                // member order. Example: base Error and key Online gives Critical, not Error.
                var healthStatuses = new List<HealthStatus> {bmrHealthStatus, status.Status};
                status.Status = healthStatuses.Any(s => s == HealthStatus.Critical || s == HealthStatus.Error)
                    ? HealthStatus.Critical
                    : healthStatuses.Max();
            }
            catch (Exception e)
            {
                // This is also reached when ObtainBmrUsbKeyDetails returns null, since reading
                // State then throws. The base status is discarded and replaced by Unknown.
                Logger.DebugException(e, "Failed to get Rapid Appliance Self Recovery status");
                status.Status = Contracts.Appliance.Health.HealthStatus.Unknown;
            }
            return status;
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes",
             Justification = "We handle the exceptions by assigning the Unknown status")]
        protected override ProvisioningHealthStatus GetProvisioningHealthStatus()
        {
            // The status starts Online and can only degrade, so an empty volume list leaves it
            // Online.
            var status = new ProvisioningHealthStatus { Status = HealthStatus.Online };
              
            try
            {
                var volumes = _applianceService.GetApplianceVolumes();
                // One invalid volume is enough for Warning. The number of volumes is not compared
                // with ExpectedAdditionalVolumesCount here.
                if (volumes.Any(v => !v.IsValid) )
                {
                    status.Status = HealthStatus.Warning;
                }
            }
            catch (Exception e)
            {
                Logger.DebugException(e, "Failed to get provisioning status");
                status.Status = Contracts.Appliance.Health.HealthStatus.Unknown;
            }
            return status;
        }

        [SuppressMessage("Microsoft.Design", "CA1024:UsePropertiesWhereAppropriate", Justification = "Too heavy for a property")]
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "We handle the exceptions by assigning the Unknown status")]
        private DisksSubsystemHealthStatus GetDisksSubsystemHealthStatus()
        {
            // These are declared before the try so the classification after it can read them. Any
            // fetch failure returns Unknown early and skips classification.
            Common.Contracts.Appliance.Physical.OpenManageStorageControllerDetailsCollection controllers = null;
            Common.Contracts.Appliance.Physical.OpenManageStatus chassisStatus = Common.Contracts.Appliance.Physical.OpenManageStatus.Unknown;
            try
            {
                controllers = _openManageCommunicationClient.GetStorageControllerDetails();
                chassisStatus = _openManageCommunicationClient.GetMainSystemChassisStatus();
            }
            catch (Exception e)
            {
                Logger.ErrorException(e, "Failed to get Disks subsystem health status");
                return new DisksSubsystemHealthStatus { Status = HealthStatus.Unknown };
            }

            var status = new DisksSubsystemHealthStatus();
            // Critical applies when the chassis is NonRecoverable or Critical, or when any
            // controller has ObjectStatus Critical or NonRecoverable or TreeStatus Critical or
            // NonRecoverable. The negated clause is equivalent to that list.
            if (chassisStatus == Common.Contracts.Appliance.Physical.OpenManageStatus.NonRecoverable
                || chassisStatus == Common.Contracts.Appliance.Physical.OpenManageStatus.Critical
                || controllers.Any(o => !(o.ObjectStatus != Common.Contracts.Appliance.Physical.OpenManageStatus.Critical && o.ObjectStatus != Common.Contracts.Appliance.Physical.OpenManageStatus.NonRecoverable && o.TreeStatus != Common.Contracts.Appliance.Physical.OpenManageStatus.Critical) || o.TreeStatus == Common.Contracts.Appliance.Physical.OpenManageStatus.NonRecoverable))
            {
                status.Status = HealthStatus.Critical;
            }
            else if (chassisStatus == Common.Contracts.Appliance.Physical.OpenManageStatus.NonCritical
                || controllers.Any(o => o.ObjectStatus == Common.Contracts.Appliance.Physical.OpenManageStatus.NonCritical || o.TreeStatus == Common.Contracts.Appliance.Physical.OpenManageStatus.NonCritical))
            {
                // This is reached for NonCritical on the chassis or on any controller's object or
                // tree status, once no Critical condition matched. Example: chassis Good and one
                // controller with ObjectStatus Good and TreeStatus NonCritical gives Warning.
                status.Status = HealthStatus.Warning;
            }
            else if (chassisStatus == Common.Contracts.Appliance.Physical.OpenManageStatus.Good 
                && controllers.All(o => o.ObjectStatus == Common.Contracts.Appliance.Physical.OpenManageStatus.Good && o.TreeStatus == Common.Contracts.Appliance.Physical.OpenManageStatus.Good))
            {
                // Online requires Good everywhere. With chassis Good and no controllers at all,
                // All is true and the result is Online.
                status.Status = HealthStatus.Online;
            }
            else
            {
                // Any other mix ends here, such as an Unknown chassis status or a controller
                // status outside the values tested above.
                status.Status = HealthStatus.Unknown;
            }
            return status;
        }

        [SuppressMessage("Microsoft.Design", "CA1024:UsePropertiesWhereAppropriate", Justification = "Too heavy for a property")]
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "We handle the exceptions by assigning the Unknown status")]
        private ApplianceHardwareHealthStatus GetApplianceHardwareHealthStatus()
        {
            var status = new ApplianceHardwareHealthStatus();
            try
            {
                var controllers = _physicalApplianceMetadataService.GetAllControllersSummary();
                // Max on an empty sequence of this non-nullable enum throws
                // InvalidOperationException. An appliance reporting no controllers or no drive
                // slots therefore falls into the catch and gets Unknown.
                var controllersResult = controllers.Select(c => c.ComponentDisplayStatus).Max();
                var driveSlots = controllers.SelectMany(c => c.EnclosuresSummary.SelectMany(e => e.DriveSlotsSummary)).ToList();
                var driveSlotsResult = driveSlots.Select(d => d.ComponentDisplayStatus).Max();
                // The higher underlying value of the two maxima picks the case, so which status
                // dominates follows the numeric order of the StorageComponentDisplayStatus
                // members.
                switch (new[] { controllersResult, driveSlotsResult }.Max())
                {
                    case Common.Contracts.Appliance.Physical.StorageMetadata.StorageComponentDisplayStatus.Critical:
                        status.Status = HealthStatus.Critical;
                        break;
                    case Common.Contracts.Appliance.Physical.StorageMetadata.StorageComponentDisplayStatus.Warning:
                        status.Status = HealthStatus.Warning;
                        break;
                    case Common.Contracts.Appliance.Physical.StorageMetadata.StorageComponentDisplayStatus.Online:
                        status.Status = HealthStatus.Online;
                        break;
                    case Common.Contracts.Appliance.Physical.StorageMetadata.StorageComponentDisplayStatus.Unknown: 
                        status.Status = HealthStatus.Unknown;
                        break;
                    default:
                        status.Status = HealthStatus.Unknown;
                        break;
                }

                // The slot-count check can only raise the status to Critical, so it is skipped
                // when Critical is already set.
                if (status.Status != HealthStatus.Critical)
                {
                    foreach (var controller in controllers)
                    {
                        // Internal and external enclosures are expected to hold different fixed
                        // numbers of drive slots, both taken from ApplianceModelConfiguration.
                        var expectedDiskCount = controller.IsInternal
                            ? Common.Contracts.Appliance.ApplianceModelConfiguration.InternalEnclosureDisksCount
                            : Common.Contracts.Appliance.ApplianceModelConfiguration.ExternalEnclosureDisksCount;

                        // Any enclosure whose slot count differs, higher or lower, marks the whole
                        // hardware Critical even if every component reported Online. The loop
                        // stops at the first offending controller.
                        if (controller.EnclosuresSummary.Any(e => e.DriveSlotsSummary.Count != expectedDiskCount))
                        {
                            status.Status = HealthStatus.Critical;
                            break;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // This failure is logged at Debug level, unlike the disk check, which logs its
                // failure as an error.
                Logger.DebugException(e, "Failed to get appliance hardware status");
                status.Status = Contracts.Appliance.Health.HealthStatus.Unknown;
            }
            return status;
        }
    }
}
