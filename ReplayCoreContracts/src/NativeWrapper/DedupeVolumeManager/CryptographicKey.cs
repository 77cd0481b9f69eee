// Stand-in for the native dedupe volume manager engine, which can't be had here.
using System;

namespace Replay.Core.NativeWrapper.DedupeVolumeManager
{
    /// <summary>
    /// A key handed to record reads and writes. The stand-in stores records as they come; the key
    /// only keeps a copy of its data until it is disposed.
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
