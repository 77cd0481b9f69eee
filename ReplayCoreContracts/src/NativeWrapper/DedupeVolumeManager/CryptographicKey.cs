// Stand-in for the native dedupe volume manager engine, which can't be had here.
using System;
using System.Security.Cryptography;

namespace Replay.Core.NativeWrapper.DedupeVolumeManager
{
    /// <summary>
    /// A key handed to record reads and writes: records written with it are kept encrypted with
    /// AES-256 in counter mode under the SHA-256 of its data, so a record keeps its length.
    /// </summary>
    public sealed class CryptographicKey : IDisposable
    {
        private static volatile bool _cryptoInitialized;
        private byte[] _keyData;

        public CryptographicKey(byte[] keyData)
        {
            if (keyData == null || keyData.Length == 0)
            {
                throw new DedupeVolumeManagerException(Contracts.DedupeVolumeManager.ResultCodes.BadInputParameters, "A key needs key data");
            }

            _keyData = (byte[])keyData.Clone();
        }

        public static void EnsureCryptoInitialized()
        {
            _cryptoInitialized = true;
        }

        /// <summary>
        /// Encrypts or decrypts (the same in counter mode) data whose counter starts at the nonce.
        /// </summary>
        internal byte[] Transform(byte[] data, byte[] nonce)
        {
            if (_keyData == null)
            {
                throw new DedupeVolumeManagerException(Contracts.DedupeVolumeManager.ResultCodes.BadInputParameters, "The key was disposed");
            }

            var output = new byte[data.Length];
            var counter = (byte[])nonce.Clone();
            var stream = new byte[counter.Length];
            using (var hash = SHA256.Create())
            using (var aes = Aes.Create())
            {
                aes.Mode = CipherMode.ECB;
                aes.Padding = PaddingMode.None;
                using (var encryptor = aes.CreateEncryptor(hash.ComputeHash(_keyData), null))
                {
                    for (var offset = 0; offset < data.Length; offset += counter.Length)
                    {
                        encryptor.TransformBlock(counter, 0, counter.Length, stream, 0);
                        for (var index = 0; index < counter.Length && offset + index < data.Length; index++)
                        {
                            output[offset + index] = (byte)(data[offset + index] ^ stream[index]);
                        }

                        for (var index = counter.Length - 1; index >= 0; index--)
                        {
                            if (++counter[index] != 0)
                            {
                                break;
                            }
                        }
                    }
                }
            }

            return output;
        }

        public void Dispose()
        {
            if (_keyData != null)
            {
                Array.Clear(_keyData, 0, _keyData.Length);
                _keyData = null;
            }
        }
    }
}
