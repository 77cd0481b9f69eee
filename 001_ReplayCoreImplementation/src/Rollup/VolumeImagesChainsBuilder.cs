namespace Replay.Core.Implementation.Rollup
{
    using System.Collections.Generic;
    using System.Linq;
    using Replay.Core.Contracts.RecoveryPoints;
    using Replay.Core.Contracts.Rollup;

    /// <summary>
    /// Finds the chains of volume images that the rollup of a cell merges or deletes. A chain lists images of one
    /// volume, the oldest first, each built on the one before it. Merging a chain folds it into its last (newest)
    /// image, so the images before the last one go away.
    /// </summary>
    public class VolumeImagesChainsBuilder : IVolumeImagesChainsBuilder
    {
        public void CopyUniqueChains(IEnumerable<VolumeImagesChainCollection> source, ICollection<VolumeImagesChainCollection> target)
        {
            foreach (var chain in source)
            {
                var chainImages = chain;
                if (!target.Any(x => x.Intersect(chainImages).Any()))
                {
                    target.Add(new VolumeImagesChainCollection(chain));
                }
            }
        }

        /// <summary>
        /// For every image outside the cell built on an image within it, gets the chain from the oldest image of the
        /// cell it leads back to up to that image.
        /// </summary>
        public IList<VolumeImagesChainCollection> GetChainsFromChildrenOutsideCell(IList<IVolumeImage> imagesWithinCell, out IList<IVolumeImage> childrenImages)
        {
            var within = new HashSet<IVolumeImage>(imagesWithinCell);
            var children = imagesWithinCell
                .SelectMany(x => x.NextImages ?? Enumerable.Empty<IVolumeImage>())
                .Where(x => !within.Contains(x))
                .Distinct()
                .ToList();

            childrenImages = children;
            return children.Select(x => BuildChainTo(x, within)).Where(x => x.Count > 1).ToList();
        }

        /// <summary>
        /// For every image of the anchor recovery points (which must stay as they are) built on an image within the
        /// cell, gets the chain from the oldest image of the cell it leads back to up to the anchor image.
        /// </summary>
        public IList<VolumeImagesChainCollection> GetChainsFromAnchors(IEnumerable<IRecoveryPoint> anchors, IList<IVolumeImage> imagesWithinCell, out IList<IVolumeImage> childrenImages)
        {
            var anchorImages = anchors.Where(x => x != null).SelectMany(x => x.VolumeImages).Distinct().ToList();
            var within = new HashSet<IVolumeImage>(imagesWithinCell.Except(anchorImages));

            var children = anchorImages
                .Where(x => x.PreviousImage != null && within.Contains(x.PreviousImage))
                .ToList();

            childrenImages = children;
            return children.Select(x => BuildChainTo(x, within)).Where(x => x.Count > 1).ToList();
        }

        /// <summary>
        /// Ends each chain at the first image of a split point: that image stays the last one of the chain, and the
        /// images after it make chains of their own.
        /// </summary>
        public void SplitChains(IList<VolumeImagesChainCollection> chains, IList<IRecoveryPoint> splitPoints)
        {
            var splitImages = new HashSet<IVolumeImage>(splitPoints.Where(x => x != null).SelectMany(x => x.VolumeImages));
            if (!splitImages.Any())
            {
                return;
            }

            var result = new List<VolumeImagesChainCollection>();
            foreach (var chain in chains)
            {
                var part = new VolumeImagesChainCollection();
                foreach (var image in chain)
                {
                    part.Add(image);
                    if (splitImages.Contains(image))
                    {
                        result.Add(part);
                        part = new VolumeImagesChainCollection();
                    }
                }

                if (part.Any())
                {
                    result.Add(part);
                }
            }

            chains.Clear();
            foreach (var chain in result.Where(x => x.Any()))
            {
                chains.Add(chain);
            }
        }

        /// <summary>
        /// Gets the chains of the images within the cell that no chain to merge holds and that no image outside the cell
        /// is built on, so that they can go.
        /// </summary>
        public List<VolumeImagesChainCollection> GetChainsForCellToDelete(ICollection<IVolumeImage> imagesWithinCell, IList<VolumeImagesChainCollection> chainsToMerge, IList<IVolumeImage> imagesOutsideCell)
        {
            var merged = new HashSet<IVolumeImage>(chainsToMerge.SelectMany(x => x));
            var outside = new HashSet<IVolumeImage>(imagesOutsideCell);
            var candidates = new HashSet<IVolumeImage>(imagesWithinCell.Where(x => !merged.Contains(x)));

            // An image that an image kept outside the cell (or not deletable) is built on must stay.
            bool changed;
            do
            {
                changed = false;
                foreach (var image in candidates.ToList())
                {
                    var next = image.NextImages ?? Enumerable.Empty<IVolumeImage>();
                    if (next.Any(x => outside.Contains(x) || (!candidates.Contains(x) && !merged.Contains(x))))
                    {
                        candidates.Remove(image);
                        changed = true;
                    }
                }
            }
            while (changed);

            var chains = new List<VolumeImagesChainCollection>();
            var starts = new Queue<IVolumeImage>(candidates.Where(x => x.PreviousImage == null || !candidates.Contains(x.PreviousImage)));
            while (starts.Count > 0)
            {
                // Each image goes into one chain; where the images branch, each branch starts a chain of its own.
                var chain = new VolumeImagesChainCollection { starts.Dequeue() };
                while (true)
                {
                    var next = (chain[chain.Count - 1].NextImages ?? Enumerable.Empty<IVolumeImage>()).Where(candidates.Contains).ToList();
                    if (next.Count != 1)
                    {
                        next.ForEach(starts.Enqueue);
                        break;
                    }

                    chain.Add(next[0]);
                }

                chains.Add(chain);
            }

            return chains;
        }

        public List<VolumeImagesChainCollection> GetChainsForCellToDelete(IList<IRecoveryPoint> forbiddenToMerge, IEnumerable<IVolumeImage> imagesWithinCell, IList<VolumeImagesChainCollection> chainsToMerge, IList<IVolumeImage> imagesOutsideCell)
        {
            // The images of the recovery points that must stay count as images outside the cell.
            var forbiddenImages = forbiddenToMerge.Where(x => x != null).SelectMany(x => x.VolumeImages).ToList();
            var outside = imagesOutsideCell.Concat(forbiddenImages).Distinct().ToList();
            return GetChainsForCellToDelete(imagesWithinCell.Except(forbiddenImages).ToList(), chainsToMerge, outside);
        }

        private static VolumeImagesChainCollection BuildChainTo(IVolumeImage last, ICollection<IVolumeImage> within)
        {
            var chain = new List<IVolumeImage> { last };
            var previous = last.PreviousImage;
            while (previous != null && within.Contains(previous) && !chain.Contains(previous))
            {
                chain.Add(previous);
                previous = previous.PreviousImage;
            }

            chain.Reverse();
            return new VolumeImagesChainCollection(chain);
        }
    }
}
