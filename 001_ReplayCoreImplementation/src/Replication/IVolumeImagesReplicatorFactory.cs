/*
 * Builds a volume images replicator from a replicator request, so callers depend only on
 * IVolumeImagesReplicator and not on a concrete class.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Replay.Core.Implementation.Replication.VolumeImage;

namespace Replay.Core.Implementation.Replication
{
    public interface IVolumeImagesReplicatorFactory
    {
        IVolumeImagesReplicator Create(VolumeImageReplicatorRequest request);
    }
}
