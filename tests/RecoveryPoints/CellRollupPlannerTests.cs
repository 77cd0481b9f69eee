/*
 * Builds linked chains of fake images, stored by id, and runs a real planner with a real
 * VolumeImagesChainsBuilder for a RemoteDelete. A fake helper hands the planner every stored image
 * that passes the predicate it is given. Each test compares the planned chains as comma-joined id
 * strings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.Events;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Contracts.Rollup;
using Replay.Core.Implementation.Rollup;
using Xunit;

namespace Replay.Core.Tests.RecoveryPoints
{
    /// <summary>
    /// The plan of a delete asked for by the source Core of a replica: images at the head of a chain are merged into
    /// the first image that stays; images at its end are deleted.
    /// </summary>
    public class CellRollupPlannerTests
    {
        /// <summary>
        /// Every image built by Chain, keyed by id; the link getters and the helper read it at call
        /// time.
        /// </summary>
        private readonly Dictionary<string, IVolumeImage> _images = new Dictionary<string, IVolumeImage>();

        /// <summary>
        /// A chain of images, the oldest first, each an hour after the one before it.
        /// </summary>
        private void Chain(params string[] ids)
        {
            var start = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            for (var i = 0; i < ids.Length; i++)
            {
                // A for loop shares one variable across iterations, so each lambda captures its
                // own copy; without it every image would see i == ids.Length.
                var index = i;
                var image = new Fake<IVolumeImage>()
                    .Returns("get_Id", ids[i])
                    .Returns("get_UtcCreatedTimestamp", start.AddHours(i))
                    .Returns("GetHashCode", i)
                    .On("get_PreviousImage", _ => index == 0 ? null : _images[ids[index - 1]])
                    .On("get_NextImages", _ => index == ids.Length - 1 ? new IVolumeImage[0] : new[] { _images[ids[index + 1]] });
                // Equals is by reference to this fake and GetHashCode returns the position in the
                // chain, so images in one chain differ in both.
                image.On("Equals", args => ReferenceEquals(args[0], image.Object));
                _images[ids[i]] = image.Object;
            }
        }

        private CellRollupPlan PlanRemoteDelete(params string[] idsToDelete)
        {
            var helper = new Fake<IRollupHelper>().On("GetAllVolumeImages", args =>
                _images.Values.Where((Func<IVolumeImage, bool>)args[1]).ToList());
            var planner = new CellRollupPlanner(new VolumeImagesChainsBuilder(), new Fake<IRollupCellCalculator>().Object, helper.Object,
                new Fake<IRollupLogger>().Object, new Fake<IRecoveryPointsProvider>().Object, new Fake<IEventGenerator>().Object);

            return planner.CreatePlan(new AgentInfoSummary(), new GranularityCell(), RollupOperation.RemoteDelete, idsToDelete);
        }

        private static IEnumerable<string> Ids(IEnumerable<VolumeImagesChainCollection> chains)
        {
            return chains.Select(chain => string.Join(",", chain.Select(x => x.Id)));
        }

        [Fact]
        public void DeletedImagesAtTheHeadOfAChainAreMergedIntoTheFirstImageThatStays()
        {
            Chain("a", "b", "c");

            var plan = PlanRemoteDelete("a", "b");

            // a and b sit at the head, so a merge chain is planned that ends in c, the first image
            // that stays.
            Assert.Equal(new[] { "a,b,c" }, Ids(plan.ChainsToMerge));
            Assert.Empty(plan.ChainsToDelete);
        }

        [Fact]
        public void DeletedImagesAtTheEndOfAChainAreDeletedWithoutMerging()
        {
            Chain("a", "b", "c");

            var plan = PlanRemoteDelete("b", "c");

            Assert.Empty(plan.ChainsToMerge);
            // b and c end the chain, so nothing follows them to merge into and they are planned
            // only for deletion.
            Assert.Equal(new[] { "b,c" }, Ids(plan.ChainsToDelete));
        }
    }
}
