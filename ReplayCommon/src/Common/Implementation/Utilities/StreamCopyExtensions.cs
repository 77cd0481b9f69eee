using System;
using System.IO;

namespace Replay.Common.Implementation.Utilities
{
    /// <summary>
    /// Copies a whole file stream into another stream block by block.
    /// </summary>
    public static class StreamCopyExtensions
    {
        private const int BlockSize = 1024 * 1024;

        /// <summary>Copies from the current position of the source to its end, then flushes the target.</summary>
        public static void BlockCopyFile(this Stream source, Stream target)
        {
            if (source == null)
                throw new ArgumentNullException("source");
            if (target == null)
                throw new ArgumentNullException("target");

            var buffer = new byte[BlockSize];
            int read;
            while ((read = source.Read(buffer, 0, buffer.Length)) > 0)
            {
                target.Write(buffer, 0, read);
            }
            target.Flush();
        }
    }
}
