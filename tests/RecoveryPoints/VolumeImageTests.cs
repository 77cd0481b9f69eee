/*
 * Exercises VolumeImage objects built in memory. CreateImage wraps a configured snapshot, header
 * holder and white-labeling service, and CreateChain links images of one driver volume by epoch
 * through ResolveRelatives. The tests cover the status, base and orphan flags, chain locks,
 * deletion under a lock, refused partial-mount ranges, a writable mount whose update fails, and
 * the tree written by ExportVolumeImagesTreeJob. AgentId and RepositoryId are static and shared by
 * every image. xUnit makes a new instance per test, so each test gets its own driver volume Id.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Remoting;
using Replay.Common.Contracts.Metadata.Storage;
using Replay.Common.Contracts.Repositories;
using Replay.Common.WhiteLabeling.Contracts;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Contracts.RecoveryPoints.ExportJobs;
using Replay.Core.Contracts.RecoveryPoints.ImplementationDependent;
using Replay.Core.Contracts.Repositories;
using Replay.Core.Implementation.RecoveryPoints;
using Replay.Core.Implementation.RecoveryPoints.ExportJobs;
using Replay.Core.Implementation.Repositories;
using Xunit;

namespace Replay.Core.Tests.RecoveryPoints
{
    /// <summary>
    /// Volume images built on stand-in snapshots: their status, chains, locks and partial mounts.
    /// </summary>
    public class VolumeImageTests
    {
        private static readonly Guid AgentId = Guid.NewGuid();
        private static readonly Guid RepositoryId = Guid.NewGuid();
        private readonly Guid _driverVolumeId = Guid.NewGuid();

        /// <summary>
        /// Epoch becomes the header's image number and previousEpoch its previous image number. A
        /// previousEpoch of 0 gives the snapshot the NoPrevious status and any other value
        /// HasPrevious. The timestamp moves one hour per epoch, so epoch 3 lies three hours after
        /// epoch 0's fixed start.
        /// </summary>
        internal static VolumeImage CreateImage(Guid driverVolumeId, uint epoch, uint previousEpoch, Guid? agentId = null)
        {
            var snapshot = new Fake<IImplementationDependentVolumeSnapshot>()
                .Returns("get_Status", previousEpoch == 0
                    ? ImplementationDependentVolumeSnapshotStatus.NoPrevious
                    : ImplementationDependentVolumeSnapshotStatus.HasPrevious)
                .Returns("get_RepositoryId", RepositoryId)
                .Returns("get_StorageType", RepositoryType.Dvm)
                .Returns("get_ChildSnapshots", new List<IImplementationDependentVolumeSnapshot>());
            var header = new VolumeImageHeaderLight
            {
                Name = new VolumeName("vol-" + driverVolumeId, "C:"),
                DisplayName = "C:",
                ReplayInfo = new ReplayInfo
                {
                    Id = driverVolumeId,
                    Number = epoch,
                    PreviousImageNumber = previousEpoch,
                    UtcTimestamp = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddHours(epoch),
                },
            };
            var headerHolder = new Fake<IVolumeImageHeaderHolder>().Returns("ReadVolumeImageHeaderLight", header);
            var whiteLabeling = new Fake<IWhiteLabelingService>().Returns("get_WhiteLabelingInfo", new WhiteLabelingInfo());

            return new VolumeImage(
                snapshot.Object,
                new RepositorySummaryInfo { Id = RepositoryId },
                new AgentAssociation { AgentId = agentId ?? AgentId, AgentDisplayName = "agent" },
                headerHolder.Object,
                whiteLabeling.Object,
                new Fake<IVolumeImageRepositoryMonitor>().Object);
        }

        /// <summary>
        /// Images get epochs 1 to length, each pointing to the one before and the first to 0; for
        /// length 3 that is (1,0), (2,1), (3,2). ResolveRelatives runs only after every image
        /// exists, so each one can find its previous image in the full list.
        /// </summary>
        private List<VolumeImage> CreateChain(uint length)
        {
            var images = new List<VolumeImage>();
            for (uint epoch = 1; epoch <= length; epoch++)
            {
                images.Add(CreateImage(_driverVolumeId, epoch, epoch - 1));
            }

            foreach (var image in images)
            {
                image.ResolveRelatives(images);
            }

            return images;
        }

        [Fact]
        public void AnImageTakesTheStatusOfItsSnapshot()
        {
            var images = CreateChain(2);

            // Epoch 1 has previous 0, so it is the base; epoch 2 finds epoch 1 and is neither base
            // nor orphaned.
            Assert.True(images[0].IsBaseImage);
            Assert.False(images[1].IsBaseImage);
            Assert.False(images[1].IsOrphaned);
            Assert.Same(images[0], images[1].PreviousImage);
            // GetImageChain lists from the given image back to the base.
            Assert.Equal(new[] { images[1], images[0] }, images[1].GetImageChain());
        }

        [Fact]
        public void AnIncrementalWhosePreviousImageIsMissingIsOrphaned()
        {
            // Epoch 3 points to epoch 2, but only the image itself is passed to ResolveRelatives,
            // so no previous image can be found.
            var incremental = CreateImage(_driverVolumeId, 3, 2);
            incremental.ResolveRelatives(new[] { incremental });

            Assert.True(incremental.IsOrphaned);
            Assert.True(incremental.Status.HasFlag(VolumeImageStatus.ParentNotFound));
        }

        [Fact]
        public void AChainLockHoldsEveryImageUntilDisposedOnce()
        {
            var images = CreateChain(3);

            // Locking from the newest image must lock every image back to the base.
            var chainLock = images[2].LockChain(VolumeImageLockPurposeFlags.LockedForRead);
            Assert.All(images, image => Assert.True(image.IsLocked));

            chainLock.Dispose();
            // A second Dispose must not throw and must leave every image unlocked.
            chainLock.Dispose();
            Assert.All(images, image => Assert.False(image.IsLocked));
        }

        [Fact]
        public void AnImageDeletedWhileMountedIsDeletedOnceTheMountsLockIsReleased()
        {
            var image = CreateChain(1)[0];
            // The lock combines the read and virtual-disk purposes.
            var mountLock = image.LockImage(VolumeImageLockPurposeFlags.LockedForRead | VolumeImageLockPurposeFlags.LockedForVirtualDisk);
            image.MarkUncommitted();
            // Delete is called while the lock is held and must not complete yet, so IsDeleted
            // stays false.
            image.Delete();
            Assert.False(image.IsDeleted);

            mountLock.Dispose();

            // SpinUntil allows up to ten seconds for the deletion after the lock is released, so
            // it need not finish inside Dispose.
            Assert.True(System.Threading.SpinWait.SpinUntil(() => image.IsDeleted, TimeSpan.FromSeconds(10)));
        }

        [Fact]
        public void APartialMountRejectsAnEpochRangeOutsideTheChain()
        {
            var images = CreateChain(3);

            // The first two calls must be refused as out-of-range arguments. The third, whose 7
            // lies beyond the three epochs, must be refused as an invalid operation.
            Assert.Throws<ArgumentOutOfRangeException>(() => images[1].MountReadOnlyPartially(2, 3));
            Assert.Throws<ArgumentOutOfRangeException>(() => images[2].MountReadOnlyPartially(2, 1));
            Assert.Throws<InvalidOperationException>(() => images[2].MountReadOnlyPartially(1, 7));
            // A refused partial mount must leave no lock on any image.
            Assert.All(images, image => Assert.False(image.IsLocked));
        }

        [Fact]
        public void AWritableMountThatFailsAfterMountingDismountsTheSnapshotAndReleasesTheChain()
        {
            var image = CreateChain(1)[0];
            var mount = new Fake<IImplementationDependentWritableMount>();
            ((Fake<IImplementationDependentVolumeSnapshot>)RemotingServices.GetRealProxy(image.VolumeSnapshot))
                .Returns("MountWritable", mount.Object)
                .On("UpdateWritable", _ => { throw new IOException("write failed"); });

            Assert.Throws<IOException>(() => image.MountWritable());

            // The failed update must still dispose the mount and release the image's lock.
            Assert.Contains("Dispose", mount.Calls);
            Assert.False(image.IsLocked);
        }

        [Fact]
        public void TheVolumeImagesTreeIsWrittenRootFirstWithOneLinePerImage()
        {
            var images = CreateChain(2);
            // Each image sits in its own recovery point, so the query yields two points with one
            // image each.
            var points = new Fake<IRecoveryPointsDictionary<IRecoveryPoint>>()
                .Returns("get_Values", images.Select(image => new Fake<IRecoveryPoint>()
                    .Returns("get_VolumeImages", new IVolumeImage[] { image }).Object).ToList());
            var file = Path.GetTempFileName();
            try
            {
                var request = new ExportVolumeImagesTreeJobRequest { FilePath = file };
                request.AgentIds.Add(AgentId);
                var job = new ExportVolumeImagesTreeJob(request)
                {
                    RecoveryPointsProvider = new Fake<IRecoveryPointsProvider>().Returns("QueryRecoveryPoints", points.Object).Object,
                };

                // JobActionInternal is a non-public property holding the job's work as an Action.
                // Reading it by reflection lets the test run the export on this thread without
                // starting the job.
                var action = (Action)typeof(ExportVolumeImagesTreeJob)
                    .GetProperty("JobActionInternal", BindingFlags.Instance | BindingFlags.NonPublic)
                    .GetValue(job);
                action();

                var lines = File.ReadAllLines(file);
                // Expected file: an empty line, then the volume's display name, then the base
                // image after a space and a plus. The incremental image follows after two spaces,
                // a backslash and a dash, so the root comes first.
                Assert.Equal(new[] { string.Empty, images[0].DisplayName, " +" + images[0].Id, "  \\-" + images[1].Id }, lines);
                Assert.Equal(1UL, job.Progress);
            }
            finally
            {
                // The temp file is removed even when an assertion fails.
                File.Delete(file);
            }
        }
    }
}
