/*
 * Tests the virtual appliance health status provider against hand-written fakes of the appliance
 * service, the hypervisor account provider, Windows Backup scheduling and the export scheduler.
 * GetStatus builds a new provider from these fakes on each call, so a test can change a fake's
 * Account or Locations between calls and see how the hypervisor storage status changes. The second
 * test needs no provider: it builds a status object by hand and checks how the overall status is
 * combined from its parts.
 */
using System;
using System.Collections.Generic;
using Replay.Common.Contracts.Appliance.Virtual;
using Replay.Common.Contracts.Appliance.Virtual.HypervisorCredentials;
using Replay.Common.Contracts.Appliance.Virtual.StorageLocations;
using Replay.Common.Contracts.Appliance.Virtual.StorageMetadata;
using Replay.Common.Contracts.CollectionDataContracts;
using Replay.Common.Contracts.OperatingSystem.WindowsBackupScheduling;
using Replay.Common.Contracts.OperatingSystem.WindowsBackupScheduling.WindowsBackupContracts;
using Replay.Common.Contracts.Virtualization;
using Replay.Core.Contracts.Appliance;
using Replay.Core.Contracts.Appliance.Health;
using Replay.Core.Contracts.Appliance.Jobs;
using Replay.Core.Contracts.Appliance.Virtual;
using Replay.Core.Contracts.Export;
using Replay.Core.Contracts.Export.VirtualStandbyTarget;
using Replay.Core.Implementation.Appliance.Virtual;
using Xunit;

namespace Replay.Core.Tests.Appliance
{
    public class VirtualApplianceHealthStatusProviderTests
    {
        /// <summary>
        /// Only GetApplianceVolumes has behaviour, and it hands back whatever the test put in
        /// Volumes; every other member is an inert stub that returns null, zero or nothing.
        /// </summary>
        private sealed class FakeApplianceService : IVirtualApplianceService
        {
            public VirtualApplianceStorageVolumeCollection Volumes { get; set; }

            public VirtualApplianceStorageVolumeCollection GetApplianceVolumes()
            {
                // A test that leaves Volumes unset makes the provider's volume read fail with this
                // exception, so both provider tests set Volumes before calling GetStatus.
                if (Volumes == null)
                {
                    throw new InvalidOperationException("no storage metadata");
                }

                return Volumes;
            }

            public void CreateApplianceRepository(CreateApplianceRepositoryRequest request) { }
            public void ExpandApplianceRepository(ExpandApplianceRepositoryRequest request) { }
            public void ValidateStorageProvisioningJobRequest(StorageProvisioningJobRequest request) { }
            public void CreateWindowsBackupApplianceVolume() { }
            public ulong GetUnusedRepositoryLicensedSpace() { return 0; }
            public ulong GetEstimatedRepositoryCapacity(EstimateRepositoryCapacityRequestBase request) { return 0; }
            public ulong GetEstimatedRepositoryExpandSize(EstimateRepositoryCapacityRequestBase request) { return 0; }
            public VirtualApplianceDiskDescriptorCollection GetDisksAttachedToVirtualAppliance() { return null; }
            public VirtualApplianceDiskDescriptorCollection GetDisksInVirtualApplianceStorageLocations() { return null; }
            public ulong GetFreeSpace(VirtualApplianceStorageLocationBase storageLocation) { return 0; }
            public VirtualApplianceStorageVolumeCollection GetApplianceVolumesByRepository(string repositoryId) { return null; }
            public void ForceApplianceStorageMetadataUpdate() { }
        }

        private sealed class FakeAccountProvider : IHypervisorAccountInformationProvider
        {
            /// <summary>
            /// Account and Locations start as null; a new FakeAccountProvider() therefore reports
            /// no hypervisor account and no storage locations.
            /// </summary>
            public HypervisorAccountInformation Account { get; set; }

            public VirtualApplianceStorageLocationsCollection Locations { get; set; }

            public void SetupAccountInformation(HypervisorAccountInformation accountInformation) { }
            public HypervisorAccountInformation GetHypervisorAccountInformation() { return Account; }
            public VirtualApplianceStorageLocationsCollection GetAvailableStorageLocations() { return Locations; }
            public Guid AddStorageLocation(VirtualApplianceStorageLocationBase storageLocation) { return Guid.Empty; }
            public void UpdateStorageLocation(VirtualApplianceStorageLocationBase storageLocation) { }
            public void DeleteStorageLocation(string storageLocationId) { }
        }

        private sealed class FakeWindowsBackup : IWindowsBackupTaskSchedulerService
        {
            /// <summary>
            /// The empty accessors ignore any subscription, so no configuration change callback can
            /// ever be raised.
            /// </summary>
            public event Action<bool, string> WindowsBackupConfigurationChangedCallback { add { } remove { } }
            /// <summary>
            /// A fresh default feature details object is returned, while the last job and the
            /// scheduling configuration come back as null.
            /// </summary>
            public WindowsServerBackupFeatureDetails GetWindowsServerBackupFeatureDetails() { return new WindowsServerBackupFeatureDetails(); }
            public WindowsBackupJob GetLastBackupJob() { return null; }
            public WindowsBackupSchedulingConfiguration GetSchedulingConfiguration() { return null; }
            public void CreateBackupTask(WindowsBackupSchedulingConfiguration configuration) { }
        }

        private sealed class FakeExportScheduler : IExportSchedulerService
        {
            /// <summary>
            /// Answers with an empty list, never null, so code that enumerates the export
            /// configurations sees no agents.
            /// </summary>
            public IList<AgentExportConfiguration> GetAllAgentsExportConfiguration(StringCollection agentIds = null) { return new List<AgentExportConfiguration>(); }
            public void SetAgentExportConfiguration(Guid agentId, AgentExportConfiguration configuration) { }
            public VirtualStandbyTargetStatusCollection GetAgentVirtualStandbyTargetStatus(StringCollection agentIds) { return null; }
            public void ValidateExportLocation(VirtualMachineLocation location) { }
        }

        /// <summary>
        /// Wires the two given fakes together with fresh Windows Backup and export scheduler fakes,
        /// then asks the new provider for its status.
        /// </summary>
        private static VirtualApplianceHealthStatus GetStatus(FakeApplianceService service, FakeAccountProvider accounts)
        {
            var provider = new VirtualApplianceHealthStatusProvider(service, new FakeWindowsBackup(), new FakeExportScheduler(), accounts);
            // IsType fails unless the runtime type is exactly VirtualApplianceHealthStatus, not a
            // derived type, and returns the value already cast so the test can read its parts.
            return Assert.IsType<VirtualApplianceHealthStatus>(provider.GetApplianceHealthStatus());
        }

        [Fact]
        public void HypervisorStorageNeedsAnAccountAndALocation()
        {
            // An empty, non-null collection keeps GetApplianceVolumes from throwing in all three
            // calls below.
            var service = new FakeApplianceService { Volumes = new VirtualApplianceStorageVolumeCollection() };

            // With both Account and Locations null, the status is expected to be the account
            // configuration error, not the plain Error seen next.
            Assert.Equal(HealthStatus.AccountConfigurationError, GetStatus(service, new FakeAccountProvider()).HypervisorStorageHealth.Status);

            // With an account present but an empty location list, the status drops to Error.
            var accounts = new FakeAccountProvider { Account = new EsxiAccountInformation { VcenterHost = "esx", UserName = "root" }, Locations = new VirtualApplianceStorageLocationsCollection() };
            Assert.Equal(HealthStatus.Error, GetStatus(service, accounts).HypervisorStorageHealth.Status);

            // This mutates the same collection the fake returns, so the next GetStatus call sees
            // one location without rebuilding the fake.
            accounts.Locations.Add(new EsxiApplianceStorageLocation { FriendlyName = "Fast", DatastoreId = "ds-1" });
            var status = GetStatus(service, accounts);
            Assert.Equal(HealthStatus.OK, status.HypervisorStorageHealth.Status);

            // Not an appliance here: the BMR, virtual machine management and provisioning checks are not run.
            Assert.Null(status.BareMetalRestoreHealth);
            Assert.Null(status.ProvisioningHealth);
            // The overall status is OK here even though two parts are null, so the test expects
            // absent parts not to lower it.
            Assert.Equal(HealthStatus.OK, status.ApplianceOverallStatus);
        }

        [Fact]
        public void OverallStatusIsTheWorstPart()
        {
            // The parts are OK, Error and Warning, and Error is expected as the result, so Error
            // must rank worse than Warning.
            var status = new VirtualApplianceHealthStatus
            {
                HypervisorStorageHealth = new HypervisorStorageHealthStatus { Status = HealthStatus.OK },
                ProvisioningHealth = new ProvisioningHealthStatus { Status = HealthStatus.Error },
                BareMetalRestoreHealth = new BareMetalRestoreHealthStatus { Status = HealthStatus.Warning }
            };

            Assert.Equal(HealthStatus.Error, status.ApplianceOverallStatus);
            // A newly constructed status with no parts set is expected to report Unknown overall.
            Assert.Equal(HealthStatus.Unknown, new ApplianceHealthStatus().ApplianceOverallStatus);
        }
    }
}
