/*
 * Lists the locked encryption keys of a recovery point: each distinct key id of its volume images
 * is looked up in the key service, and the keys it reports locked are collected.
 */
namespace Replay.Core.Implementation.RecoveryPoints
{
    using System.Linq;
    using Replay.Core.Contracts.Encryption;
    using Replay.Core.Contracts.RecoveryPoints;

    /// <summary>
    /// Finds the encryption keys of a recovery point that are locked, so that its volume images cannot be read now.
    /// </summary>
    public class RecoveryPointLockedKeysSelector : IRecoveryPointLockedKeysSelector
    {
        private readonly IEncryptionKeyService _encryptionKeyService;

        public RecoveryPointLockedKeysSelector(IEncryptionKeyService encryptionKeyService)
        {
            _encryptionKeyService = encryptionKeyService;
        }

        public LockedKeysInfo SelectRecoveryPointLockedKeys(IRecoveryPoint recoveryPoint)
        {
            var result = new LockedKeysInfo();
            // A null recovery point gives an empty result rather than an exception.
            if (recoveryPoint == null)
            {
                return result;
            }

            // Blank or whitespace ids are skipped and duplicates dropped, so a key shared by many
            // images is looked up once; ids compare case-sensitively.
            foreach (var keyId in recoveryPoint.VolumeImages
                .Select(x => x.EncryptionKeyId)
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .Distinct())
            {
                var keyInfo = _encryptionKeyService.GetKeyInfo(keyId);
                // A key the service returns null for is not reported.
                if (keyInfo != null && keyInfo.IsLocked)
                {
                    // The key's name is listed when it has one, else its id: an unnamed locked key
                    // 'k1' appears as 'k1'.
                    result.LockedKeys.Add(string.IsNullOrEmpty(keyInfo.Name) ? keyId : keyInfo.Name);
                }
            }

            return result;
        }
    }
}
