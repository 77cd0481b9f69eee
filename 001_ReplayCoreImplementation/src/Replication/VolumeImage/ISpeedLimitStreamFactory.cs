/*
 * Declares a factory that pairs a stream with a speed limiter to create a SpeedLimitStream.
 */
using Replay.Core.Contracts.Replication;
using System.IO;

namespace Replay.Core.Implementation.Replication.VolumeImage
{
    public interface ISpeedLimitStreamFactory
    {
        SpeedLimitStream Create(Stream stream, ISpeedLimiter speedLimiter);
    }
}
