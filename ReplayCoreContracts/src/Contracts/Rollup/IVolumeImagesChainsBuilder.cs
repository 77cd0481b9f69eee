namespace Replay.Core.Contracts.Rollup
{
    using System;
    using System.Collections.Generic;
    using Replay.Core.Contracts.RecoveryPoints;

    /// <summary>
    /// Finds the chains of volume images that a rollup merges or deletes.
    /// </summary>
    public interface IVolumeImagesChainsBuilder
    {
        /// <summary>
        /// Adds to <paramref name="target"/> each chain of <paramref name="source"/> that holds no image already in <paramref name="target"/>.
        /// </summary>
        void CopyUniqueChains(IEnumerable<VolumeImagesChainCollection> source, ICollection<VolumeImagesChainCollection> target);

        /// <summary>
        /// Gets the chains from the images of the cell up to their children outside the cell, which the chains end at.
        /// </summary>
        IList<VolumeImagesChainCollection> GetChainsFromChildrenOutsideCell(IList<IVolumeImage> imagesWithinCell, out IList<IVolumeImage> childrenImages);

        /// <summary>
        /// Gets the chains of the images of the cell that lead to the images of the anchor recovery points.
        /// </summary>
        IList<VolumeImagesChainCollection> GetChainsFromAnchors(IEnumerable<IRecoveryPoint> anchors, IList<IVolumeImage> imagesWithinCell, out IList<IVolumeImage> childrenImages);

        /// <summary>
        /// Splits the chains at the images of the split points, which end the part before them.
        /// </summary>
        void SplitChains(IList<VolumeImagesChainCollection> chains, IList<IRecoveryPoint> splitPoints);

        List<VolumeImagesChainCollection> GetChainsForCellToDelete(ICollection<IVolumeImage> imagesWithinCell, IList<VolumeImagesChainCollection> chainsToMerge, IList<IVolumeImage> imagesOutsideCell);

        List<VolumeImagesChainCollection> GetChainsForCellToDelete(IList<IRecoveryPoint> forbiddenToMerge, IEnumerable<IVolumeImage> imagesWithinCell, IList<VolumeImagesChainCollection> chainsToMerge, IList<IVolumeImage> imagesOutsideCell);
    }
}
