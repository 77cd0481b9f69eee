/*
 * Tests how RasrContentHelper picks the recovery partition and lists recovery content from
 * partitions given by a faked storage objects provider. The decoys are a partition with no volume,
 * an offline partition labelled "RECOVERY", and an online one labelled "OS". Only the online
 * partition labelled "Recovery" is picked. With no recovery partition, every listed content item
 * is absent, and no source file name repeats.
 */
using System.Linq;
using Replay.Common.Contracts.Storage;
using Replay.Core.Implementation.Appliance.VirtualDiskContent;
using Xunit;

namespace Replay.Core.Tests.Appliance
{
    public class RasrContentHelperTests
    {
        private static IMsftPartition Partition(bool online, string label)
        {
            // A null label makes GetVolume return null, modelling a partition without a volume.
            var volume = label == null ? null : new Fake<IMsftVolume>().Returns("get_FileSystemLabel", label).Object;
            return new Fake<IMsftPartition>().Returns("get_IsOnline", online).Returns("GetVolume", volume).Object;
        }

        private static RasrContentHelper Helper(params IMsftPartition[] partitions)
        {
            var provider = new Fake<IMsftStorageObjectsProvider>().Returns("GetAllPartitions", partitions);
            var factory = new Fake<IMsftStorageObjectsProviderFactory>().Returns("GetMsftStorageObjectsProvider", provider.Object);
            return new RasrContentHelper(factory.Object);
        }

        [Fact]
        public void TheRecoveryPartitionIsTheOnlineOneLabelledRecovery()
        {
            var recovery = Partition(true, "Recovery");

            // Assert.Same requires the very partition object, not merely one with an equal label.
            Assert.Same(recovery, Helper(Partition(true, null), Partition(false, "RECOVERY"), Partition(true, "OS"), recovery).FindRecoveryPartition());
        }

        [Fact]
        public void WithoutARecoveryPartitionAllRecoveryContentIsAbsent()
        {
            var absent = Helper(Partition(true, "OS")).GetAbsentBmrContent().ToList();

            Assert.NotEmpty(absent);
            Assert.All(absent, c => Assert.False(c.IsPresent));
            // The count of distinct source names equals the full count, so no source file is
            // listed twice.
            Assert.Equal(absent.Count, absent.Select(c => c.SourceFileName).Distinct().Count());
        }
    }
}
