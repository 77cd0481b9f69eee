namespace Replay.Core.Contracts.Rollup
{
    using System;
    using System.Collections.Generic;
    using Replay.Core.Contracts.RecoveryPoints;

    /// <summary>
    /// A chain of volume images of one volume, each built on the one before it; the oldest first.
    /// </summary>
    public class VolumeImagesChainCollection : List<IVolumeImage>
    {
        public VolumeImagesChainCollection()
        {
        }

        public VolumeImagesChainCollection(IEnumerable<IVolumeImage> chain)
            : base(chain)
        {
        }
    }
}
