/*
 * Tests how appliance trial licenses are chosen from hardware metadata. Two hand-written fakes
 * stand in for the metadata services. One reports a single internal controller with one drive of
 * DriveCapacity bytes, or no controller, or throws. The other fills in memory and an optional
 * single processor's core count. Each provider is built on these fakes, and
 * GetApplianceTrialLicense is compared with the tier constants at each boundary and one byte past
 * it.
 */
using System;
using System.Collections.Generic;
using Replay.Common.Contracts.Appliance.Physical.StorageMetadata;
using Replay.Common.Contracts.Metadata;
using Replay.Common.Contracts.Metadata.System;
using Replay.Core.Implementation.Appliance.Physical.License;
using Xunit;

namespace Replay.Core.Tests.Appliance
{
    public class ApplianceTrialLicenseTests
    {
        /// <summary>
        /// 2^40 bytes, one tebibyte; the tier boundaries below are whole multiples of it.
        /// </summary>
        private const ulong TiB = 1099511627776UL;

        /// <summary>
        /// Storage fake that returns an empty controller list when DriveCapacity is unset, and
        /// throws as if no storage metadata exists when Throws is set.
        /// </summary>
        private sealed class FakeMetadataService : IPhysicalApplianceMetadataService
        {
            public ulong? DriveCapacity { get; set; }

            public bool Throws { get; set; }

            /// <summary>
            /// Empty accessors, since no test raises status changes.
            /// </summary>
            public event EventHandler<StorageComponentStatusChangedEventArgs> StorageComponentStatusChanged { add { } remove { } }

            public RaidControllerSummaryCollection GetAllControllersSummary()
            {
                if (Throws)
                {
                    throw new ApplianceMetadataNotFoundException();
                }

                var controllers = new RaidControllerSummaryCollection();
                // One internal controller with one enclosure and one drive slot, so the drive
                // capacity is the only size the provider can see.
                if (DriveCapacity.HasValue)
                {
                    controllers.Add(new RaidControllerSummary
                    {
                        IsInternal = true,
                        EnclosuresSummary = new EnclosureSummaryCollection
                        {
                            new EnclosureSummary { DriveSlotsSummary = new DriveSlotSummaryCollection { new DriveSlotSummary { Capacity = DriveCapacity.Value } } }
                        }
                    });
                }

                return controllers;
            }

            public RaidControllerSummary GetControllerSummary(string controllerId) { return null; }

            public StorageVolumeSummaryCollection GetAllStorageVolumesSummary() { return new StorageVolumeSummaryCollection(); }

            public void ForceApplianceStorageMetadataUpdate() { }
        }

        /// <summary>
        /// Common metadata fake. Only GetCommonMetadata is used; the volume members throw
        /// NotSupportedException.
        /// </summary>
        private sealed class FakeCommonMetadataService : ICommonMetadataService
        {
            public ushort? Cores { get; set; }

            public ulong Memory { get; set; }

            public void GetCommonMetadata(CommonMetadata metadata, bool retrieveAgentDescriptorSummary = false)
            {
                metadata.PhysicalMemory = Memory;
                metadata.Processors = new ProcessorCollection();
                // With Cores unset the processor list stays empty, and the provider must handle
                // that.
                if (Cores.HasValue)
                {
                    metadata.Processors.Add(new Processor { NumberOfCores = Cores.Value });
                }
            }

            public System.Collections.Generic.IEnumerable<Replay.Common.Contracts.Metadata.VolumeGroups.VolumeComponents> GetVolumeComponentsFromAgentMetadata(AgentMetadata agentMetadata) { throw new System.NotSupportedException(); }

            public System.Collections.Generic.IEnumerable<Replay.Common.Contracts.Metadata.VolumeGroups.VolumeComponents> GetVolumeComponentsFromVolumes(AgentMetadata agentMetadata, System.Collections.Generic.IEnumerable<Replay.Common.Contracts.Metadata.Storage.Volume> volumes) { throw new System.NotSupportedException(); }

            public Replay.Common.Contracts.Metadata.VolumeGroups.VolumeGroupsCollection GetVolumeGroupsFromVolumes(AgentMetadata agentMetadata, System.Collections.Generic.IEnumerable<Replay.Common.Contracts.Metadata.Storage.Volume> volumes, System.Collections.Generic.IEnumerable<Replay.Common.Contracts.Metadata.VolumeGroups.VolumeComponents> volumeComponents, bool isVolumeGroupingEnabled) { throw new System.NotSupportedException(); }

            public Replay.Common.Contracts.Metadata.VolumeGroups.VolumeGroupsCollection GetAllVolumeGroups(AgentMetadata agentMetadata, System.Collections.Generic.IEnumerable<Replay.Common.Contracts.Metadata.VolumeGroups.VolumeComponents> volumeComponents) { throw new System.NotSupportedException(); }

            public Replay.Common.Contracts.Metadata.VolumeGroups.VolumeComponents GetOracleServerComponentsForVolume(AgentMetadata agentMetadata, Replay.Common.Contracts.Metadata.Storage.VolumeName volumeName, Replay.Common.Contracts.Metadata.VolumeGroups.VolumeComponents volumeComponents) { throw new System.NotSupportedException(); }
        }

        [Fact]
        public void FactoryRefusesWhenTheCoreIsNotAnAppliance()
        {
            // Both fakes are empty here, and the factory is expected to throw
            // InvalidOperationException rather than return a provider.
            var factory = new PhysicalApplianceTrialLicenseProviderFactory(new FakeMetadataService(), new FakeCommonMetadataService());
            Assert.Throws<InvalidOperationException>(() => factory.GetApplianceTrialLicenseProvider());
        }

        [Fact]
        public void KingCobraFallsBackToTheSmallestTierWithoutStorageMetadata()
        {
            // A throwing metadata service and an empty controller list both fall back to the
            // five-terabyte tier.
            var provider = new KingCobraTrialLicenseProvider(new FakeMetadataService { Throws = true }, new FakeCommonMetadataService());
            Assert.Equal(KingCobraTrialLicenseProvider.FiveTerabyteTrialLicense, provider.GetApplianceTrialLicense());

            provider = new KingCobraTrialLicenseProvider(new FakeMetadataService(), new FakeCommonMetadataService());
            Assert.Equal(KingCobraTrialLicenseProvider.FiveTerabyteTrialLicense, provider.GetApplianceTrialLicense());
        }

        [Fact]
        public void KingCobraTierFollowsDriveCapacityAndCores()
        {
            Func<ulong, ushort?, string> tier = (capacity, cores) =>
                new KingCobraTrialLicenseProvider(new FakeMetadataService { DriveCapacity = capacity }, new FakeCommonMetadataService { Cores = cores }).GetApplianceTrialLicense();

            // 1 TiB gives 5 TB, one byte more gives 10 TB, 4 TiB gives 30 TB; above 4 TiB the core
            // count decides.
            Assert.Equal(KingCobraTrialLicenseProvider.FiveTerabyteTrialLicense, tier(TiB, 8));
            Assert.Equal(KingCobraTrialLicenseProvider.TenTerabyteTrialLicense, tier(TiB + 1, 8));
            Assert.Equal(KingCobraTrialLicenseProvider.ThirtyTerabyteTrialLicense, tier(4 * TiB, 8));
            // Above 4 TiB, 8 cores give the fifty-terabyte tier, while 12 cores or no processor
            // data give forty.
            Assert.Equal(KingCobraTrialLicenseProvider.FiftyTerabyteTrialLicense, tier(4 * TiB + 1, 8));
            Assert.Equal(KingCobraTrialLicenseProvider.FortyTerabyteTrialLicense, tier(4 * TiB + 1, 12));
            Assert.Equal(KingCobraTrialLicenseProvider.FortyTerabyteTrialLicense, tier(4 * TiB + 1, null));
        }

        [Fact]
        public void BrimstoneTierFollowsDriveCapacityAndMemory()
        {
            // Builds a provider for each case and returns its license string, because Brimstone
            // tiers are compared only with each other.
            Func<ulong, ulong, string> tier = (capacity, memory) =>
                new BrimstoneTrialLicenseProvider(new FakeMetadataService { DriveCapacity = capacity }, new FakeCommonMetadataService { Memory = memory }).GetApplianceTrialLicense();

            // 1 TiB and 2 TiB give one tier, and 2 TiB + 1 and 3 TiB give another, so the first
            // boundary sits at exactly 2 TiB.
            var oneTerabyte = tier(TiB, 0);
            var twoTerabyte = tier(2 * TiB + 1, 0);
            Assert.NotEqual(oneTerabyte, twoTerabyte);
            Assert.Equal(oneTerabyte, tier(2 * TiB, 0));
            Assert.Equal(twoTerabyte, tier(3 * TiB, 0));
            // Above 3 TiB, memory decides: 16UL << 30 is 16 GiB, and one byte more changes the
            // license.
            Assert.NotEqual(tier(3 * TiB + 1, 16UL << 30), tier(3 * TiB + 1, (16UL << 30) + 1));
            // Without storage metadata the smallest Brimstone tier is used, as with King Cobra.
            Assert.Equal(oneTerabyte, new BrimstoneTrialLicenseProvider(new FakeMetadataService { Throws = true }, new FakeCommonMetadataService()).GetApplianceTrialLicense());
        }

        [Fact]
        public void ModelsWithoutATrialLicenseRefuse()
        {
            // These two models have no trial tier and throw InvalidOperationException when asked.
            Assert.Throws<InvalidOperationException>(() => new CopperheadTrialLicenseProvider().GetApplianceTrialLicense());
            Assert.Throws<InvalidOperationException>(() => new BoomSlangTrialLicenseProvider(new FakeMetadataService()).GetApplianceTrialLicense());
        }
    }
}
