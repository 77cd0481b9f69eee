using System;

namespace Replay.Common.Implementation.HashAlgorithms
{
    /// <summary>
    /// The digests one connection uses; an instance keeps its algorithm objects, so it is not for
    /// use by two threads at once.
    /// </summary>
    public interface IHashAlgorithms : IDisposable
    {
        /// <summary>The MD5 of the bytes.</summary>
        byte[] CalculateMD5Hash(byte[] data, int offset, int count);

        /// <summary>The SHA-1 of the bytes.</summary>
        byte[] CalculateSHA1Hash(byte[] data, int offset, int count);

        /// <summary>The Adler-32 of the bytes (zlib's checksum).</summary>
        uint CalculateAdler32(byte[] data, int offset, int count);
    }
}
