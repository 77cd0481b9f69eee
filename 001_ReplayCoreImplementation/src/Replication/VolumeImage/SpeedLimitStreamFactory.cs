using System.IO;
using Replay.Core.Contracts.Replication;

namespace Replay.Core.Implementation.Replication.VolumeImage
{
    /// <summary>
    /// Represent SpeedLimitStream factory that is used by Ioc to initialize SpeedLimitStreams from within
    /// Core.Impl.PELDABEX assembly
    /// </summary>
    public class SpeedLimitStreamFactory : ISpeedLimitStreamFactory
    {
        /// <summary>
        /// Creates a SpeedLimitStream
        /// </summary>
        public SpeedLimitStream Create(Stream stream, ISpeedLimiter speedLimiter)
        {
            // Each call returns a new wrapper. Streams given the same limiter share its queue, so
            // their chunks are paced together.
            return new SpeedLimitStream(stream, speedLimiter);
        }
    }
}
