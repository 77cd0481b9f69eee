using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Replay.Common.Contracts.Hash;

namespace Replay.Common.Implementation.Hash
{
    /// <summary>
    /// Hashes with SHA-256 (update packages carry their SHA-256 hash in the update manifest).
    /// Files hash to lower-case hex text.
    /// </summary>
    public sealed class Sha256HashCalculator : IHashCalculator, IDisposable
    {
        private const uint Sha256HashLength = 32;

        private readonly SHA256 _sha256 = SHA256.Create();

        public uint HashBufferLength => Sha256HashLength;

        public string ComputeHashForFile(string path)
        {
            using (var stream = File.OpenRead(path))
            {
                var hash = _sha256.ComputeHash(stream);
                var result = new StringBuilder(hash.Length * 2);
                foreach (var b in hash)
                {
                    result.Append(b.ToString("x2", System.Globalization.CultureInfo.InvariantCulture));
                }

                return result.ToString();
            }
        }

        public byte[] ComputeHashForBuffer(byte[] buffer, uint offset, uint count)
        {
            return _sha256.ComputeHash(buffer, (int)offset, (int)count);
        }

        public void Dispose()
        {
            _sha256.Dispose();
        }
    }
}
