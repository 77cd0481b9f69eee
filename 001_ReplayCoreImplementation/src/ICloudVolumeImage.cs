using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Core.Contracts.RecoveryPoints;

namespace Replay.Core.Implementation
{
    public interface ICloudVolumeImage : IVolumeImage
    {
        /// <summary>
        /// Whether the snapshot of the image is mounted from the cloud now.
        /// </summary>
        bool Mounted { get; }

        /// <summary>
        /// The file in the cloud storage that holds the snapshot.
        /// </summary>
        string SnapshotFileName { get; }
    }
}
