using System.IO;
using Replay.Core.Contracts.Replication;
using WCFClientBase;

namespace Replay.Core.Implementation.Replication.VolumeImage
{
    /// <summary>
    /// Stream wrapper that provides means to send data at certain speed
    /// </summary>
    public class SpeedLimitStream : StreamWrapper
    {
        /// <summary>
        /// Only Write is throttled; all other members go through the StreamWrapper base.
        /// </summary>
        private Stream _stream;
        private ISpeedLimiter _speedLimiter;

        /// <summary>
        /// Init speed limit stream with speed limiter and negative speed
        /// </summary>
        /// <param name="stream">Underlying stream that will be used to actually read and write data</param>
        /// <param name="speedLimiter">Speed limited that does limits and caps for data rate</param>
        public SpeedLimitStream(Stream stream, ISpeedLimiter speedLimiter)
            : base(stream, null)
        {
            _stream = stream;
            _speedLimiter = speedLimiter;
        }

        /// <summary>
        /// Implements the stream write at limited speed
        /// </summary>
        /// <param name="buffer">Buffer that holds the data</param>
        /// <param name="offset">Offset in the buffer</param>
        /// <param name="count">Bytes to write</param>
        public override void Write(byte[] buffer, int offset, int count)
        {
            // The limiter writes to the wrapped stream, not to this one, so its writes do not come
            // back through this method.
            _speedLimiter.Write(_stream, buffer, offset, count);
        }
    }
}
