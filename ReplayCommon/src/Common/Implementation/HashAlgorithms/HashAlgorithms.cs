using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace Replay.Common.Implementation.HashAlgorithms
{
    /// <summary>Digests of unmanaged memory, written to unmanaged memory.</summary>
    [SuppressMessage("Microsoft.Naming", "CA1724:TypeNamesShouldNotMatchNamespaces", Justification = "Callers use this name")]
    public static class HashAlgorithms
    {
        public const uint MD5HashLength = 16;

        public const uint SHA1HashLength = 20;

        public const uint SHA256HashLength = 32;

        /// <summary>Writes the MD5 of <paramref name="sourceLength"/> bytes at <paramref name="source"/> to <paramref name="target"/>.</summary>
        /// <exception cref="ArgumentException"><paramref name="targetLength"/> is smaller than <see cref="MD5HashLength"/>.</exception>
        public static void CalculateMD5Hash(IntPtr source, uint sourceLength, IntPtr target, uint targetLength)
        {
            using (var md5 = MD5.Create())
            {
                Calculate(md5, source, sourceLength, target, targetLength, MD5HashLength);
            }
        }

        public static void CalculateSHA1Hash(IntPtr source, uint sourceLength, IntPtr target, uint targetLength)
        {
            using (var sha1 = SHA1.Create())
            {
                Calculate(sha1, source, sourceLength, target, targetLength, SHA1HashLength);
            }
        }

        public static void CalculateSHA256Hash(IntPtr source, uint sourceLength, IntPtr target, uint targetLength)
        {
            using (var sha256 = SHA256.Create())
            {
                Calculate(sha256, source, sourceLength, target, targetLength, SHA256HashLength);
            }
        }

        internal static void Calculate(HashAlgorithm algorithm, IntPtr source, uint sourceLength, IntPtr target, uint targetLength, uint hashLength)
        {
            if (targetLength < hashLength)
            {
                throw new ArgumentException("The target is smaller than the hash.", nameof(targetLength));
            }

            var data = new byte[sourceLength];
            if (sourceLength > 0)
            {
                Marshal.Copy(source, data, 0, (int)sourceLength);
            }

            var hash = algorithm.ComputeHash(data);
            Marshal.Copy(hash, 0, target, (int)hashLength);
        }
    }
}
