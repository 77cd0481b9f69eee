using System;
using System.Security.Cryptography;

namespace Replay.Common.Implementation.HashAlgorithms
{
    /// <summary><see cref="IHashAlgorithms"/> with the framework's MD5 and SHA-1.</summary>
    public sealed class ManagedHashAlgorithms : IHashAlgorithms
    {
        private readonly MD5 _md5 = MD5.Create();
        private readonly SHA1 _sha1 = SHA1.Create();

        public byte[] CalculateMD5Hash(byte[] data, int offset, int count)
        {
            return _md5.ComputeHash(data, offset, count);
        }

        public byte[] CalculateSHA1Hash(byte[] data, int offset, int count)
        {
            return _sha1.ComputeHash(data, offset, count);
        }

        public uint CalculateAdler32(byte[] data, int offset, int count)
        {
            if (data == null)
            {
                throw new ArgumentNullException(nameof(data));
            }

            const uint Modulus = 65521;
            uint a = 1, b = 0;
            for (var i = offset; i < offset + count; i++)
            {
                a = (a + data[i]) % Modulus;
                b = (b + a) % Modulus;
            }

            return (b << 16) | a;
        }

        public void Dispose()
        {
            _md5.Dispose();
            _sha1.Dispose();
        }
    }
}
