/*
 * Manages encryption keys: creating, listing, locking and unlocking, status changes, export and
 * import, and deletion, which raises KeyDeleted with the key's id. Keys cross the interface as
 * EncryptionKeyInfo, without key data, except where LoadKey returns EncryptionKeyPrivate or an
 * export returns ExportedKey or SerializedExportedKey.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.ServiceHost.Contracts.Services;

namespace Replay.Core.Contracts.Encryption
{
    public interface IEncryptionKeyService : IService, IBackupableService
    {
        event EventHandler<EncryptionKeyEventArgs> KeyDeleted;

        EncryptionKeyInfoCollection GetAllKeys();

        EncryptionKeyInfoCollection GetKeys(EncryptionKeyStatus encryptionKeyStatus);

        EncryptionKeyInfo CreateKey(string name, string passphrase, string comment);

        EncryptionKeyInfo GetKeyInfo(string keyId);

        /// <summary>
        /// Returns whether the key was found and gives its info through the out parameter.
        /// </summary>
        bool TryGetKeyInfo(string key, out EncryptionKeyInfo encryptionKeyInfo);

        EncryptionKeyInfo UpdateKeyInfo(EncryptionKeyInfo key);

        EncryptionKeyPrivate LoadKey(string keyId);

        void DeleteKey(string id);

        EncryptionKeyInfo GetUsedKey(string agentId);

        ExportedKey ExportKey(string id);

        EncryptionKeyInfo ImportKey(ExportedKey exportedKey, bool isReplicationImport);

        /// <summary>
        /// A call with two arguments binds here rather than to the overload below, since C# prefers
        /// the candidate that needs no default values; a call with one argument binds to the
        /// overload below.
        /// </summary>
        EncryptionKeyInfo ImportKey(SerializedExportedKey key, bool isReplicationImport);

        /// <summary>Imports a serialized key; with <paramref name="overwite"/> a key of the same id already present takes the imported key's data.</summary>
        EncryptionKeyInfo ImportKey(SerializedExportedKey key, bool isReplicationImport = false, bool overwite = false);

        SerializedExportedKey ExportKeySerialized(string keyId);

        SerializedExportedKey ExportKeySerialized(string keyId, Func<string, string> nameProcessingDelegate);

        void ChangePassphrase(string keyId, string newPassphrase);

        EncryptionKeyInfo LockKey(string keyId);

        EncryptionKeyInfo UnlockKey(string keyId, string passphrase);

        EncryptionKeyInfo UnlockKey(string keyId, string passphrase, int expiryHours);

        EncryptionKeyInfo ChangeKeyStatusToReplication(string keyId);

        EncryptionKeyInfo ChangeKeyStatusToUniversal(string keyId, string passphrase);

        void ValidateEncryptionKey(string keyId);
    }
}
