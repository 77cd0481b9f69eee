namespace Replay.Core.Implementation.Rollup
{
    using System;
    using System.Linq;
    using Replay.Core.Contracts.Rollup;

    /// <summary>
    /// Estimates the work of the rollup of a cell in bytes of volume images.
    /// </summary>
    public class RollupCellCalculator : IRollupCellCalculator
    {
        private readonly IRollupHelper _rollupHelper;

        public RollupCellCalculator(IRollupHelper rollupHelper)
        {
            _rollupHelper = rollupHelper;
        }

        /// <summary>
        /// The data of every image of the chains to merge is read and written once, and every image of the chains to
        /// delete is deleted; an image in several chains counts once.
        /// </summary>
        public ulong GetTotalBytesToDo(CellRollupPlan plan)
        {
            if (plan == null)
            {
                throw new ArgumentNullException(nameof(plan));
            }

            var images = (plan.ChainsToMerge ?? Enumerable.Empty<VolumeImagesChainCollection>())
                .Concat(plan.ChainsToDelete ?? Enumerable.Empty<VolumeImagesChainCollection>())
                .SelectMany(x => x)
                .Distinct();

            return images.Aggregate(0UL, (sum, image) => sum + image.Size);
        }

        public ulong GetTotalBytesToShow(GranularityCell cell, Guid agentId)
        {
            if (cell == null)
            {
                throw new ArgumentNullException(nameof(cell));
            }

            return _rollupHelper.GetAllVolumeImages(agentId, cell.LowerBound, cell.UpperBound)
                .Aggregate(0UL, (sum, image) => sum + image.Size);
        }
    }
}
