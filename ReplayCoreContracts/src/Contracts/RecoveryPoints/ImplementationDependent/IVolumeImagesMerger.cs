namespace Replay.Core.Contracts.RecoveryPoints.ImplementationDependent
{
    using System;
    using System.Threading;
    using Replay.Core.Contracts.Rollup;

    /// <summary>
    /// Merges a chain of volume images into one image.
    /// </summary>
    public interface IVolumeImagesMerger
    {
        /// <summary>
        /// Merges the chain (the oldest first) into one image that takes the place of its newest image;
        /// <paramref name="progressCallback"/> gets the work done, the work to do and the phase.
        /// </summary>
        IVolumeImage MergeVolumeImages(VolumeImagesChainCollection chain, CancellationToken cancellationToken, Action<ulong, ulong, string> progressCallback);
    }
}
