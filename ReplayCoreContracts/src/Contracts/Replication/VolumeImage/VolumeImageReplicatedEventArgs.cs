using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Core.Contracts.RecoveryPoints;

namespace Replay.Core.Contracts.Replication.VolumeImage
{
    public class VolumeImageReplicatedEventArgs : EventArgs
    {
        public VolumeImageReplicatedEventArgs(IVolumeImage volumeImage)
        {
            VolumeImage = volumeImage;
        }

        /// <summary>
        /// The volume image that a replication session has just committed to the repository.
        /// </summary>
        public IVolumeImage VolumeImage { get; private set; }
    }
}
