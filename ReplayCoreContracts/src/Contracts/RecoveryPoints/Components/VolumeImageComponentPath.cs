namespace Replay.Core.Contracts.RecoveryPoints.Components
{
    using System;

    /// <summary>
    /// A path of the protected machine resolved to the volume image holding it.
    /// </summary>
    public class VolumeImageComponentPath
    {
        public string OriginalPath { get; set; }

        public IVolumeImage VolumeImage { get; set; }

        /// <summary>
        /// Gets or sets the path below the mount point of the volume.
        /// </summary>
        public string RelativePath { get; set; }
    }
}
