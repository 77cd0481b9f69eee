using Replay.Core.Contracts.DedupeVolumeManager;

namespace Replay.Core.Implementation.DedupeVolumeManager
{
    /// <summary>
    /// What the dedupe engine fixes for every volume, for code that has no volume manager at hand:
    /// the size of a record (one block of a volume image) and its encryption keys.
    /// </summary>
    public static class Dvm
    {
        /// <summary>
        /// Bytes of one block of a volume image, which the engine stores as one record.
        /// </summary>
        public const int DEDUPE_VOLUME_BLOCK_SIZE = 8192;

        /// <summary>
        /// An engine key from the data of an encryption key; the caller disposes it.
        /// </summary>
        public static ICryptographicKey CreateKey(byte[] keyData)
        {
            return new CryptographicKey(new NativeWrapper.DedupeVolumeManager.CryptographicKey(keyData));
        }
    }
}
