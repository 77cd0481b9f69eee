/*
 * Tests DeltaRollbackHelper with fake volume images that share one driver volume id, and with
 * target metadata holding one volume that has that id, a clean flag and the epoch it was last
 * restored from. Helper wraps a fake provider whose FindVolumeImages returns the given images
 * whatever it is asked. Chains are lambdas, so an image can list itself; that is why newest is
 * declared before it is assigned. The tests cover delta rollback eligibility and its start epoch,
 * the refusal for a target that is not eligible, and two cases where roll-forward is refused.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Replay.Common.Contracts.Metadata;
using Replay.Common.Contracts.Metadata.Storage;
using Replay.Common.Contracts.Repositories;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Contracts.Repositories;
using Replay.Core.Implementation.Rollback;
using Replay.Core.Tests.RecoveryPoints;
using Xunit;

namespace Replay.Core.Tests.Transfer
{
    /// <summary>
    /// A rollback writes only the blocks changed since the target volume's last restore (a delta
    /// rollback) when the target is clean and was last restored from the newest image of the chain.
    /// The images are found by their driver volume id, as for a restore to a recovery console.
    /// </summary>
    public class DeltaRollbackHelperTests
    {
        /// <summary>
        /// Every Image and Target uses this id, so the images and the target volume match by driver
        /// id.
        /// </summary>
        private static readonly Guid DriverId = Guid.NewGuid();
        /// <summary>
        /// This is the target volume's name passed to the helper; one test passes a different name
        /// to check an unknown volume.
        /// </summary>
        private const string TargetGuidName = @"\\?\Volume{00000000-0000-0000-0000-000000000001}\";

        /// <summary>
        /// PreviousEpochNumber is always epoch - 1. The chain lambda runs on each GetImageChain
        /// call, and the chain is empty when none is given.
        /// </summary>
        private static IVolumeImage Image(uint epoch, bool isBase, Func<IEnumerable<IVolumeImage>> chain = null)
        {
            return new Fake<IVolumeImage>()
                .Returns("get_EpochNumber", epoch)
                .Returns("get_PreviousEpochNumber", epoch - 1)
                .Returns("get_IsBaseImage", isBase)
                .Returns("get_DriverVolumeId", DriverId)
                .Returns("get_AgentId", Guid.Empty)
                .Returns("get_RepositoryInfo", new RepositorySummaryInfo())
                .On("GetImageChain", _ => chain == null ? Enumerable.Empty<IVolumeImage>() : chain())
                .Object;
        }

        /// <summary>
        /// Both the clean flag and the previous epoch may be null, and the tests pass null for each
        /// to check that the target is refused.
        /// </summary>
        private static AgentMetadata Target(bool? isClean, uint? previousEpoch)
        {
            return new AgentMetadata
            {
                Volumes = new VolumesCollection
                {
                    new Volume { Name = new VolumeName(TargetGuidName), DriverId = DriverId, IsClean = isClean, PreviousEpochNumber = previousEpoch }
                }
            };
        }

        private static DeltaRollbackHelper Helper(params IVolumeImage[] images)
        {
            // The same image list is returned for any arguments.
            var provider = new Fake<IRecoveryPointsProvider>().On("FindVolumeImages", _ => images.ToList()).Object;
            return new DeltaRollbackHelper(provider);
        }

        [Fact]
        public void CleanTargetLastRestoredFromTheNewestImageGetsADeltaRollbackFromItsEpoch()
        {
            // The chain runs from base epoch 1 through 5 to newest 7.
            var base1 = Image(1, true);
            var older = Image(5, false, () => new[] { base1 });
            IVolumeImage newest = null;
            newest = Image(7, false, () => new[] { base1, older, newest });
            var helper = Helper(base1, older, newest);

            // The target is clean and was last restored from epoch 7, the newest, so rolling back
            // to epoch 5 is eligible.
            Assert.True(helper.IsEligibleForDeltaRollback(older, new VolumeName(TargetGuidName), Target(true, 7)));
            // The expected start epoch, 4, equals the fake PreviousEpochNumber of the epoch 5
            // image (5 - 1).
            Assert.Equal(4u, helper.GetStartEpochNumberForDeltaRollback(older, new VolumeName(TargetGuidName), Target(true, 7)));
        }

        [Fact]
        public void TargetWrittenSinceItsRestoreOrRestoredFromAnOlderImageGetsAFullRollback()
        {
            var base1 = Image(1, true);
            var older = Image(5, false, () => new[] { base1 });
            IVolumeImage newest = null;
            newest = Image(7, false, () => new[] { base1, older, newest });
            var helper = Helper(base1, older, newest);

            // Refused cases: the target is not clean, its clean flag is unknown, it was restored
            // from 5 rather than the newest 7, or its previous epoch is unknown.
            Assert.False(helper.IsEligibleForDeltaRollback(older, new VolumeName(TargetGuidName), Target(false, 7)));
            Assert.False(helper.IsEligibleForDeltaRollback(older, new VolumeName(TargetGuidName), Target(null, 7)));
            Assert.False(helper.IsEligibleForDeltaRollback(older, new VolumeName(TargetGuidName), Target(true, 5)));
            Assert.False(helper.IsEligibleForDeltaRollback(older, new VolumeName(TargetGuidName), Target(true, null)));
        }

        [Fact]
        public void BaseImageOrUnknownTargetVolumeGetsAFullRollback()
        {
            var base1 = Image(1, true);
            var helper = Helper(base1);

            // A base image is refused even on a clean target. A volume name that is not the
            // target's only volume is refused as unknown.
            Assert.False(helper.IsEligibleForDeltaRollback(base1, new VolumeName(TargetGuidName), Target(true, 1)));
            Assert.False(helper.IsEligibleForDeltaRollback(Image(3, false), new VolumeName(@"\\?\Volume{other}\"), Target(true, 1)));
        }

        [Fact]
        public void CleanTargetWithoutAPreviousEpochIsNotRolledForward()
        {
            var base1 = Image(1, true);

            // Roll-forward is refused when the clean target has no previous epoch.
            Assert.False(Helper(base1).IsEligibleForRollForward(Image(3, false), new VolumeName(TargetGuidName), Target(true, null)));
        }

        [Fact]
        public void TargetFromAnotherChainIsNotRolledForwardToAReplicatedImage()
        {
            var agentId = Guid.NewGuid();
            // The dictionary is captured by the lambdas, so each image's IsAncestor compares its
            // argument with the image stored under its own epoch.
            var images = new Dictionary<uint, IVolumeImage>();
            foreach (var epoch in new uint[] { 5, 8 })
            {
                // As a replicated image, each counts as its own ancestor; the one at 8 follows a new base, not the one at 5.
                images[epoch] = new Fake<IVolumeImage>()
                    .Returns("get_EpochNumber", epoch)
                    .Returns("get_DriverVolumeId", DriverId)
                    .Returns("get_AgentId", agentId)
                    .Returns("get_RepositoryInfo", new RepositorySummaryInfo { RepositoryType = RepositoryType.Replicated })
                    .On("IsAncestor", a => a[0] == images[epoch])
                    .Object;
            }

            // FindCloudVolumeImage returns the image whose epoch is its third argument.
            var provider = new Fake<IRecoveryPointsProvider>().On("FindCloudVolumeImage", a => images[(uint)a[2]]).Object;

            // The target was restored from epoch 5, and image 8 does not count image 5 as an
            // ancestor, so roll-forward is refused.
            Assert.False(new DeltaRollbackHelper(provider).IsEligibleForRollForward(images[8], new VolumeName(TargetGuidName), Target(true, 5)));
        }

        [Fact]
        public void StartEpochOfANotEligibleTargetIsRefused()
        {
            var base1 = Image(1, true);

            // Asking for a start epoch for a base image, which is not eligible, throws
            // InvalidOperationException instead of returning a value.
            Assert.Throws<InvalidOperationException>(() => Helper(base1).GetStartEpochNumberForDeltaRollback(base1, new VolumeName(TargetGuidName), Target(true, 1)));
        }
    }
}
