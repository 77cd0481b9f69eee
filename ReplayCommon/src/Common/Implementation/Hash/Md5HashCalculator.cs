using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Replay.Common.Contracts.Hash;

namespace Replay.Common.Implementation.Hash
{
    /// <summary>
    /// Hashes with MD5, which is what the protected machines and the driver packages use.
    /// </summary>
    public class Md5HashCalculator : IHashCalculator
    {
        private const uint Md5HashLength = 16;

        public uint HashBufferLength => Md5HashLength;

        public string ComputeHashForFile(string path)
        {
            using (var md5 = MD5.Create())
            using (var stream = File.OpenRead(path))
            {
                return ToHex(md5.ComputeHash(stream));
            }
        }

        public byte[] ComputeHashForBuffer(byte[] buffer, uint offset, uint count)
        {
            using (var md5 = MD5.Create())
            {
                return md5.ComputeHash(buffer, checked((int)offset), checked((int)count));
            }
        }

        private static string ToHex(byte[] hash)
        {
            var result = new StringBuilder(hash.Length * 2);
            foreach (var b in hash)
            {
                result.Append(b.ToString("x2", System.Globalization.CultureInfo.InvariantCulture));
            }

            return result.ToString();
        }
    }
}
