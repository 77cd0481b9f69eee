/*
 * Tests how the provisioning planner splits the appliance's free space among the Windows Backup,
 * repository and virtual standby disks. The planner reads free space, the default location and the
 * disk size limit from FakeAppliance, which it reaches through FakeInstanceProvider. Known storage
 * locations come from FakeAccountProvider, existing Windows Backup volumes from FakeDiskService,
 * licensed space from FakeLicenseSpace and partition sizes from FakeMsft. Every test builds its
 * planner through CreatePlanner. xUnit creates a new instance of the class for each test, so each
 * test starts from fresh fakes that it may change before or after creating the planner.
 */
using System;
using System.Collections.Generic;
using Replay.Common.Contracts.Appliance;
using Replay.Common.Contracts.Appliance.Provisioning;
using Replay.Common.Contracts.Appliance.Virtual.HypervisorCredentials;
using Replay.Common.Contracts.Appliance.Virtual.Provisioning;
using Replay.Common.Contracts.Appliance.Virtual.StorageLocations;
using Replay.Common.Contracts.Appliance.Virtual.StorageMetadata;
using Replay.Common.Contracts.Storage;
using Replay.Core.Contracts.Appliance.Ftbu;
using Replay.Core.Contracts.Appliance.Virtual;
using Replay.Core.Implementation.Appliance;
using Replay.Core.Implementation.Appliance.Virtual;
using Replay.Core.Implementation.Appliance.Virtual.Ftbu;
using Xunit;

namespace Replay.Core.Tests.Appliance
{
    public class VirtualApplianceProvisioningPlannerTests
    {
        /// <summary>
        /// Gb is a ulong, so products such as 1000 * Gb or 64 * 1024 * Gb are computed in 64 bits
        /// and do not overflow int.
        /// </summary>
        private const ulong Gb = 1024ul * 1024ul * 1024ul;

        private readonly HyperVApplianceStorageLocation _defaultLocation = new HyperVApplianceStorageLocation { Id = Guid.NewGuid(), FriendlyName = "default" };
        /// <summary>
        /// 1000 GB of free space is the total the expected disk sizes below are traced from.
        /// </summary>
        private readonly FakeAppliance _appliance = new FakeAppliance { FreeSpace = 1000 * Gb };
        private readonly FakeAccountProvider _accountProvider = new FakeAccountProvider();
        private readonly FakeDiskService _diskService = new FakeDiskService();
        /// <summary>
        /// With ulong.MaxValue unused licensed space, licensing never limits the repository unless
        /// a test lowers it, as LicensedSpaceLimitsTheRepository does.
        /// </summary>
        private readonly FakeLicenseSpace _licenseSpace = new FakeLicenseSpace { Unused = ulong.MaxValue };

        private VirtualApplianceProvisioningPlanner CreatePlanner()
        {
            // InitializeDefaultStorageLocation returns this value, so the expected
            // StorageLocationId of every planned disk is _defaultLocation.Id.
            _appliance.DefaultLocation = _defaultLocation;
            return new VirtualApplianceProvisioningPlanner(new FakeInstanceProvider { Appliance = _appliance }, _accountProvider, _diskService, _licenseSpace, new FakeMsft());
        }

        [Fact]
        public void PlansBackupRepositoryAndStandbyInTheDefaultStorageLocation()
        {
            // No TargetStorageLocationId is given, so the plan is expected to use the default
            // location.
            var plan = CreatePlanner().GenerateProvisioningPlan(new VirtualApplianceProvisioningPlanParameters
            {
                CreateWinBackupVirtualDisk = true,
                RepositoryRequest = new RepositoryCreationOrExtendRequest(),
                VirtualStandbyDesiredDiskSize = 100 * Gb
            });

            // Windows Backup: 105% of the 100 GB OS volume (rounded up to 5 GB); the rest is shared by repository and standby.
            Assert.Equal(105 * Gb, plan.VirtualDisksToBeCreated["WINBCK"].DiskSize);
            // 1000 GB free minus the 105 GB Windows Backup disk leaves 895 GB for the repository
            // and the standby disk together.
            Assert.Equal(895 * Gb, plan.MaxAvailableForRepositoryAndVirtualStandby);
            // The standby disk takes its full 100 GB requested size first, leaving 895 - 100 = 795
            // GB for the repository.
            Assert.Equal(795 * Gb, plan.VirtualDisksToBeCreated["REPO"].DiskSize);
            // The name comes from FakeDiskService.GenerateDefaultDiskName, which returns
            // Repository_1 for any volume type.
            Assert.Equal("Repository_1", plan.VirtualDisksToBeCreated["REPO"].DiskName);
            Assert.Equal(100 * Gb, plan.VirtualDisksToBeCreated["VM"].DiskSize);
            // The plan is expected to copy the appliance's limit of 64 * 1024 GB unchanged.
            Assert.Equal(_appliance.ApplianceDiskSizeLimitInBytes, plan.ApplianceDiskSizeLimitInBytes);
            foreach (var disk in plan.VirtualDisksToBeCreated.Values)
            {
                Assert.Equal(_defaultLocation.Id, ((VirtualApplianceVirtualDiskCreationParameters)disk).StorageLocationId);
            }
        }

        [Fact]
        public void LicensedSpaceLimitsTheRepository()
        {
            // Lowering unused licensed space to 200 GB, well under 1000 GB free, makes licensing
            // the binding limit.
            _licenseSpace.Unused = 200 * Gb;
            // No Windows Backup disk is requested and the standby size is zero, so only the
            // repository competes for space.
            var plan = CreatePlanner().GenerateProvisioningPlan(new VirtualApplianceProvisioningPlanParameters { RepositoryRequest = new RepositoryCreationOrExtendRequest(), VirtualStandbyDesiredDiskSize = 0 });

            Assert.Equal(200 * Gb, plan.VirtualDisksToBeCreated["REPO"].DiskSize);
            // A standby size of zero is expected to leave no VM entry at all, rather than a
            // zero-sized disk.
            Assert.False(plan.VirtualDisksToBeCreated.ContainsKey("VM"));
        }

        [Fact]
        public void UnknownStorageLocationOrSecondWindowsBackupIsRefused()
        {
            // From here on, the default location is the only known storage location.
            _accountProvider.Locations = new VirtualApplianceStorageLocationsCollection { _defaultLocation };
            // This one planner is reused for both refusals below.
            var planner = CreatePlanner();

            // A random Guid matches no known location, so the plan is refused with
            // InvalidOperationException.
            Assert.Throws<InvalidOperationException>(() => planner.GenerateProvisioningPlan(new VirtualApplianceProvisioningPlanParameters { TargetStorageLocationId = Guid.NewGuid() }));

            // GetProvisioningVolumes returns this list for the WindowsBackup type, so the planner
            // now sees an existing Windows Backup volume.
            _diskService.BackupVolumes.Add(new VirtualApplianceProvisioningVolume { MountPoint = @"W:\" });
            // The target location is valid this time, so the refusal comes from asking for a
            // second Windows Backup disk while EnableExceptions is set.
            Assert.Throws<InvalidOperationException>(() => planner.GenerateProvisioningPlan(new VirtualApplianceProvisioningPlanParameters
            {
                TargetStorageLocationId = _defaultLocation.Id, CreateWinBackupVirtualDisk = true, EnableExceptions = true, VirtualStandbyDesiredDiskSize = 0
            }));
        }

        private sealed class FakeAppliance : IVirtualAppliance
        {
            public ulong FreeSpace { get; set; }
            public VirtualApplianceStorageLocationBase DefaultLocation { get; set; }
            /// <summary>
            /// This works out to 64 TB in bytes, since 64 * 1024 GB is 2^46 bytes.
            /// </summary>
            public ulong ApplianceDiskSizeLimitInBytes => 64 * 1024 * Gb;
            public string BiosSerialNumber => "serial";
            /// <summary>
            /// Any attempt to add or delete a disk would throw, so these tests check planning only,
            /// with no disk created or removed.
            /// </summary>
            public VirtualApplianceDiskDescriptorBase AddDisk(VirtualApplianceVirtualDiskCreationParameters parameters) { throw new NotSupportedException(); }
            public void DeleteDisk(VirtualApplianceDiskDescriptorBase virtualApplianceDiskDescriptorBase) { throw new NotSupportedException(); }
            public VirtualApplianceDiskDescriptorCollection GetDisksAttachedToVirtualAppliance() { return null; }
            public VirtualApplianceDiskDescriptorCollection GetDisksInVirtualApplianceStorageLocations() { return null; }
            /// <summary>
            /// The same FreeSpace is reported for any storage location passed in.
            /// </summary>
            public ulong GetFreeSpace(VirtualApplianceStorageLocationBase storageLocation) { return FreeSpace; }
            public VirtualApplianceStorageLocationBase InitializeDefaultStorageLocation() { return DefaultLocation; }
        }

        private sealed class FakeInstanceProvider : IVirtualApplianceInstanceProvider
        {
            public IVirtualAppliance Appliance { get; set; }
            public IVirtualAppliance GetInstance() { return Appliance; }
        }

        private sealed class FakeAccountProvider : IHypervisorAccountInformationProvider
        {
            public VirtualApplianceStorageLocationsCollection Locations { get; set; } = new VirtualApplianceStorageLocationsCollection();
            public void SetupAccountInformation(HypervisorAccountInformation accountInformation) { }
            public HypervisorAccountInformation GetHypervisorAccountInformation() { return null; }
            public VirtualApplianceStorageLocationsCollection GetAvailableStorageLocations() { return Locations; }
            public Guid AddStorageLocation(VirtualApplianceStorageLocationBase storageLocation) { return Guid.Empty; }
            public void UpdateStorageLocation(VirtualApplianceStorageLocationBase storageLocation) { }
            public void DeleteStorageLocation(string storageLocationId) { }
        }

        private sealed class FakeDiskService : IApplianceVirtualDiskService
        {
            /// <summary>
            /// The list starts empty; only UnknownStorageLocationOrSecondWindowsBackupIsRefused
            /// adds a volume to it.
            /// </summary>
            public List<ProvisioningVolumeBase> BackupVolumes { get; } = new List<ProvisioningVolumeBase>();
#pragma warning disable 67
            public event EventHandler DiskAdded;
            public event EventHandler DiskDeleted;
#pragma warning restore 67
            public string GenerateDefaultDiskName(ApplianceVolumeTypes volumeType) { return "Repository_1"; }
            public IEnumerable<ProvisioningVolumeBase> GetProvisioningVolumes(ApplianceVolumeTypes volumeType)
            {
                // Any volume type other than WindowsBackup gets a new empty list.
                return volumeType == ApplianceVolumeTypes.WindowsBackup ? BackupVolumes : new List<ProvisioningVolumeBase>();
            }
            public ApplianceDiskDescriptorBase CreateVirtualDisk(VirtualDiskCreationParametersBase virtualDiskCreationParameters) { throw new NotSupportedException(); }
            public void DeleteVirtualDisk(ApplianceDiskDescriptorBase applianceDiskDescriptorBase) { throw new NotSupportedException(); }
            public void ValidateVirtualDiskCreationParameters(VirtualDiskCreationParametersBase virtualDiskCreationParameters) { }
        }

        private sealed class FakeLicenseSpace : ILicenseSpaceProvider
        {
            public ulong Unused { get; set; }
            public ulong GetUnusedLicensedSpace() { return Unused; }
        }

        private sealed class FakeMsft : IMsftStorageMetadataService
        {
            public MsftDiskSummaryCollection GetMsftDisksSummary()
            {
                // One disk is reported, with a 100 GB partition labelled OS, which matches the 100
                // GB OS volume the Windows Backup size is based on, and a 500 GB partition
                // labelled Repository_1.
                return new MsftDiskSummaryCollection
                {
                    new MsftDiskSummary
                    {
                        PartitionSummaries = new List<MsftPartitionSummary>
                        {
                            new MsftPartitionSummary { Size = 100 * Gb, VolumeSummary = new MsftVolumeSummary { FileSystemLabel = "OS" } },
                            new MsftPartitionSummary { Size = 500 * Gb, VolumeSummary = new MsftVolumeSummary { FileSystemLabel = "Repository_1" } }
                        }
                    }
                };
            }

            public void ForceMsftDisksUpdate() { }
        }
    }
}
