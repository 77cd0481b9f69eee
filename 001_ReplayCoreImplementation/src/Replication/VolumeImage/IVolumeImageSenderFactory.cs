/*
 * Declares a factory that turns one VolumeImageSenderRequest into an IVolumeImageSender ready for
 * SendIt.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Threading;
using Replay.Core.Contracts.Replication;

namespace Replay.Core.Implementation.Replication.VolumeImage
{
    public interface IVolumeImageSenderFactory
    {
        IVolumeImageSender Create(VolumeImageSenderRequest request);
    }
}
