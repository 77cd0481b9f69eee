using Replay.Core.Contracts.Replication;
using System.IO;
using ContainersOperations = Replay.Common.Containers.Operations.V2.Containers;

namespace Replay.Core.Implementation.Replication.VolumeImage
{
    /// <summary>
    /// Wraps a stream so reads and writes go through a speed limiter.
    /// </summary>
    public interface ISpeedLimitStreamFactory
    {
        SpeedLimitStream Create(Stream stream, ISpeedLimiter speedLimiter);
    }
}
