/*
 * Keeps the server's encryption keys in a cache keyed by key id, loaded from a configuration
 * namespace, and routes every change through SaveKeyConfiguration, which writes the setting and
 * then updates the cache. A key's id is the hash of its raw bytes, and those bytes are stored
 * encrypted under a passphrase. A key counts as locked when no passphrase is stored or a temporary
 * unlock has expired. Keys move between Universal, Replication and Failover through explicit calls
 * and through agent events subscribed in Initialize, which must run first. Exports and backups
 * carry no passphrase, so imported or restored keys start locked.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using Replay.Common.Contracts.Encryption;
using Replay.Common.WhiteLabeling.Contracts;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.Encryption;
using Replay.Core.Contracts.Events;
using Replay.Core.Contracts.Events.EventDefinitions.Security;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Contracts.Transfer;
using Replay.Core.NativeWrapper.DedupeVolumeManager;
using Replay.Localization.Base.Contracts;
using Replay.Logging;
using Replay.ServiceHost.Contracts.Configuration;
using Replay.ServiceHost.Implementation.Configuration;
using Replay.ServiceHost.Implementation.Services;

namespace Replay.Core.Implementation.Encryption
{
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling", Justification = "This class coupling is necessary")]
    public class EncryptionKeyService : BaseService, IEncryptionKeyService
    {
        /// <summary>
        /// Child configuration namespace that holds the key settings, one setting per key id.
        /// </summary>
        public const string KeyConfigurationName = "EncryptionKeys";
        /// <summary>
        /// Registry path, opened under HKEY_LOCAL_MACHINE, that RemoveEmptyRegistryValues scans
        /// when reading the stored settings fails.
        /// </summary>
        public const string ExtendedKeyConfigurationName = @"Software\RalriDor\Core\EncryptionKeys";
        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

        private readonly IConfigurationService _configurationService;
        private readonly IAgentsProvider _agentsProvider;
        private readonly IAgentsServiceEventsProvider _agentsServiceEventsProvider;
        private readonly IRecoveryPointsProvider _recoveryPointsProvider;
        private readonly IBackgroundJobsProvider _backgroundJobsProvider;
        private readonly IWhiteLabelingService _whiteLabelingService;
        private readonly IEventGenerator _eventGenerator;
        private readonly IReplicatedKeyNamesValidator _replicatedKeyNamesValidator;

        /// <summary>
        /// Cache of every key configuration keyed by id with ordinal comparison. It is null until
        /// Initialize calls RefreshEncryptionKeyConfigurations. The methods below change cached
        /// instances in place and then pass them to SaveKeyConfiguration, which keeps the cache in
        /// step with the persisted settings.
        /// </summary>
        private ConcurrentDictionary<string, EncryptionKeyConfiguration> _encryptionKeyConfigurations;

        /// <summary>
        /// Raised by DeleteKey only after the key has been removed from both the cache and the
        /// settings store.
        /// </summary>
        public event EventHandler<EncryptionKeyEventArgs> KeyDeleted;

        public EncryptionKeyService(IConfigurationService config, IAgentsProvider agentsProvider, IAgentsServiceEventsProvider agentsServiceEventsProvider, IRecoveryPointsProvider recoveryPointsProvider, IWhiteLabelingService whiteLabelingService, IEventGenerator eventGenerator, IReplicatedKeyNamesValidator replicatedKeyNamesValidator, IBackgroundJobsProvider backgroundJobsProvider)
        {
            // All reads and writes of this service go to this child namespace, not to the root
            // configuration.
            _configurationService = config.OpenChildNamespace(KeyConfigurationName);
            _agentsProvider = agentsProvider;
            _agentsServiceEventsProvider = agentsServiceEventsProvider;
            _recoveryPointsProvider = recoveryPointsProvider;
            _whiteLabelingService = whiteLabelingService;
            _eventGenerator = eventGenerator;
            _replicatedKeyNamesValidator = replicatedKeyNamesValidator;
            _backgroundJobsProvider = backgroundJobsProvider;
        }

        protected int EncryptionKeyCount
        {
            // Counts the cached keys, so it is only meaningful after Initialize has built the
            // cache.
            get { return _encryptionKeyConfigurations.Count; }
        }

        public override void Initialize()
        {
            base.Initialize();
            // Crypto setup runs before the cached keys are loaded below.
            CryptographicKey.EnsureCryptoInitialized();

            // Agent conversion and deletion move keys between Failover and Replication; Dispose
            // removes these handlers again.
            _agentsServiceEventsProvider.AgentConverted += OnAgentConverted;
            _agentsServiceEventsProvider.AgentDeleted += OnAgentDeleted;

            // Builds the cache that every other member reads from.
            RefreshEncryptionKeyConfigurations();
        }

        public EncryptionKeyInfoCollection GetAllKeys()
        {
            // With no statuses given, GetFilteredKeys returns every cached key.
            return GetFilteredKeys();
        }

        public EncryptionKeyInfoCollection GetKeys(EncryptionKeyStatus encryptionKeyStatus)
        {
            return GetFilteredKeys(encryptionKeyStatus);
        }

        public virtual EncryptionKeyInfo CreateKey(string name, string passphrase, string comment)
        {
            CheckIncomingParameter(name, EncryptionLocalization.EncryptionKeyNameCanNotBeEmpty);
            CheckIncomingParameter(passphrase, EncryptionLocalization.EncryptionPassphraseCanNotBeEmpty);
            try
            {
                // Names must be unique across all keys, compared case-sensitively with ==.
                if (_encryptionKeyConfigurations.Values.Any(key => key.Name == name))
                {
                    throw new DuplicateNameException(SafeFormatter.Format(EncryptionLocalization.Culture, EncryptionLocalization.EncryptionDuplicateNameExceptionMessage, name));
                }
                // The raw key is 32 random bytes, and GetNonZeroBytes excludes zero bytes.
                var key = new byte[32];
                using (var rng = new RNGCryptoServiceProvider())
                {
                    rng.GetNonZeroBytes(key);
                }
                // The hash of the raw key becomes the key id. VerifyPassphrase later recomputes it
                // from the decrypted bytes to tell a correct passphrase from one that merely
                // decrypts.
                var hash = EncryptionActions.GenerateHash(key);

                // The passphrase as given is assigned to the EncryptedPassphrase field.
                // IsLockedKey treats a non-empty value there as unlocked, so a new key starts
                // unlocked with Universal status.
                var encodedPassphrase = passphrase;
                var encryptedkey = EncryptionActions.Encrypt(key, passphrase);
                var configuration = BuildConfiguration(hash, EncryptionKeyStatus.Universal, name, encryptedkey, encodedPassphrase, comment);
                SaveKeyConfiguration(configuration);
                return GetKeyInfo(configuration);
            }
            catch (DuplicateNameException)
            {
                // A name clash passes through unchanged so callers can tell it apart from other
                // failures, which are wrapped below. The argument checks above sit outside the try
                // and are not wrapped either.
                throw;
            }
            catch (Exception e)
            {
                throw new EncryptionKeyException(EncryptionLocalization.GeneratingNewEncryptionKeyError, e);
            }
        }

        public virtual EncryptionKeyInfo GetKeyInfo(string keyId)
        {
            // Throws ArgumentException for an empty or unknown id.
            var item = GetKeyConfiguration(keyId);
            return GetKeyInfo(item);
        }

        public bool TryGetKeyInfo(string key, out EncryptionKeyInfo encryptionKeyInfo)
        {
            // Unlike GetKeyInfo(string), an unknown id returns false instead of throwing. A null
            // key still throws ArgumentNullException from the dictionary.
            if (_encryptionKeyConfigurations.TryGetValue(key, out var configuration))
            {
                encryptionKeyInfo = GetKeyInfo(configuration);
                return true;
            }

            encryptionKeyInfo = null;
            return false;
        }

        public EncryptionKeyInfo UpdateKeyInfo(EncryptionKeyInfo key)
        {
            CheckIncomingParameter(key.Name, EncryptionLocalization.EncryptionKeyNameCanNotBeEmpty);

            // Only Name and Comment are taken from the incoming info; status, lock state and key
            // data cannot change here.
            var configuration = GetKeyConfiguration(key.Id);

            // IsLockedKey can itself lock an expired temporary unlock here, which saves the key
            // and raises a locked event before the exception.
            if (IsLockedKey(configuration))
            {
                throw new InvalidOperationException(EncryptionLocalization.CannotEditLockedKey);
            }

            if (configuration.Status == EncryptionKeyStatus.Replication)
            {
                throw new InvalidOperationException(EncryptionLocalization.CannotEditReplicationKey);
            }

            // The duplicate check is skipped when the name is unchanged, so saving a key under its
            // own name succeeds.
            if (key.Name != configuration.Name && _encryptionKeyConfigurations.Values.Any(configuration1 => configuration1.Name == key.Name))
            {
                throw new DuplicateNameException(SafeFormatter.Format(EncryptionLocalization.Culture, EncryptionLocalization.EncryptionDuplicateNameExceptionMessage, key.Name));
            }

            configuration.Name = key.Name;
            configuration.Comment = key.Comment;
            SaveKeyConfiguration(configuration);

            return GetKeyInfo(configuration);
        }

        public EncryptionKeyPrivate LoadKey(string keyId)
        {
            // Returns the decrypted raw key bytes. Locked keys are refused because they hold no
            // usable passphrase.
            var item = GetKeyConfiguration(keyId);

            if (IsLockedKey(item))
            {
                throw new InvalidOperationException(EncryptionLocalization.CannotLoadLockedKey);
            }

            try
            {
                // For a temporary unlock, GetPassphrase first decrypts the stored passphrase;
                // otherwise it returns the stored value as is.
                var passphrase = GetPassphrase(item);
                var decryptedKey = EncryptionActions.Decrypt(item.EncryptedKey, passphrase);

                var result = new EncryptionKeyPrivate
                {
                    Id = item.Id,
                    Status = item.Status,
                    Name = item.Name,
                    KeyData = decryptedKey,
                    Comment = item.Comment,
                };

                return result;
            }
            catch (InvalidDataException e)
            {
                // InvalidDataException gets its own message. Every other failure, including a
                // stored passphrase that no longer decrypts, becomes the generic loading error.
                throw new EncryptionKeyException(EncryptionLocalization.RequestedEncryptionKeyHasNoPassphraseException, keyId, e);
            }
            catch (Exception e)
            {
                throw new EncryptionKeyException(EncryptionLocalization.LoadingOrDecryptingEncryptionKeyException, keyId, e);
            }
        }

        public void DeleteKey(string id)
        {
            var key = GetKeyConfiguration(id);

            // A key counts as used if any agent references it, any recovery point holds it, or an
            // active transfer job's storage configuration names it. Each later check runs only
            // when the earlier ones found nothing.
            var isUsedByAgents = _agentsProvider.AllKnownAgents.Values.Any(x => x.EncryptionKeyId != null && x.EncryptionKeyId == key.Id);
            if (!isUsedByAgents)
            {
                isUsedByAgents = _recoveryPointsProvider.HasEncryptionKey(key.Id);
            }

            if (!isUsedByAgents)
            {
                var activeAgentTransferJobs = _backgroundJobsProvider.GetActiveJobs<ITransferJob>();
                // Only jobs whose request is a TransferJobRequest with a storage configuration are
                // considered; other jobs never block deletion.
                isUsedByAgents = activeAgentTransferJobs.Any(job => job.Request is TransferJobRequest request && request.StorageConfiguration != null && request.StorageConfiguration.EncryptionKeyId == id);
            }

            if (isUsedByAgents)
            {
                throw new InvalidOperationException(EncryptionLocalization.CantRemoveKeyBecauseItIsUsed);
            }

            // TryRemove reassigns key to the removed instance. If another caller removed it first,
            // nothing is deleted from the settings and no event fires.
            if (_encryptionKeyConfigurations.TryRemove(id, out key))
            {
                _configurationService.DeleteSingleSetting(id);

                KeyDeleted?.Invoke(this, new EncryptionKeyEventArgs { KeyId = key.Id });
            }
        }

        public EncryptionKeyInfo GetUsedKey(string agentId)
        {
            // Returns the key of the agent's newest recovery point by UtcCreateTimestamp. Returns
            // null when no keys exist, the agent has no recovery points, or no cached key is
            // listed on that point.
            var usedEncryptionKeys = GetAllKeys();
            if (usedEncryptionKeys.Any())
            {
                // Guid.Parse throws FormatException when agentId is not a GUID, but this is
                // reached only when at least one key exists.
                var recoveryPoints = _recoveryPointsProvider.QueryRecoveryPoints(Guid.Parse(agentId), true, false).Values.ToList();
                var lastRecoveryPoint = recoveryPoints.OrderByDescending(rp => rp.UtcCreateTimestamp).FirstOrDefault();
                if (lastRecoveryPoint != null)
                {
                    // When the point lists several cached keys, the first one in GetAllKeys order
                    // is returned.
                    var encryptionKey = usedEncryptionKeys.FirstOrDefault(k => lastRecoveryPoint.EncryptionKeysIds.Contains(k.Id));
                    if (encryptionKey != null)
                    {
                        return encryptionKey;
                    }
                }
            }

            return null;
        }

        public ExportedKey ExportKey(string id)
        {
            // Only the encrypted key data is exported, never the stored passphrase, so whoever
            // imports the key needs the passphrase to unlock it.
            var configurationToExport = GetKeyConfiguration(id);
            return new ExportedKey
            {
                Id = id,
                Name = configurationToExport.Name,
                EncryptedKey = configurationToExport.EncryptedKey,
                Comment = configurationToExport.Comment
            };
        }

        public virtual EncryptionKeyInfo ImportKey(ExportedKey exportedKey, bool isReplicationImport)
        {
            CheckIncomingParameter(exportedKey.Id, EncryptionLocalization.EncryptionKeyIdCanNotBeEmpty);
            CheckIncomingParameter(exportedKey.Name, EncryptionLocalization.EncryptionKeyNameCanNotBeEmpty);
            CheckIncomingParameter(exportedKey.EncryptedKey, EncryptionLocalization.EncryptionKeyDataCanNotBeEmpty);

            EncryptionKeyConfiguration configurationToImport;

            // A new id is built with an empty passphrase, so the imported key stays locked until
            // UnlockKey supplies the passphrase.
            if (!_encryptionKeyConfigurations.ContainsKey(exportedKey.Id))
            {
                Func<string, bool> nameExistInConfigurations = incomingName =>
                    _encryptionKeyConfigurations.Values.Any(configuration => configuration.Name == incomingName);

                var status = isReplicationImport ? EncryptionKeyStatus.Replication : EncryptionKeyStatus.Universal;
                // On a name clash the key is renamed. For example, importing "Main" when "Main"
                // and "Main (1)" already exist yields "Main (2)".
                var keyName = nameExistInConfigurations(exportedKey.Name) ? GenerateNonexistentKeyName(exportedKey.Name) : exportedKey.Name;
                configurationToImport = BuildConfiguration(exportedKey.Id, status, keyName, exportedKey.EncryptedKey, string.Empty, exportedKey.Comment);
            }
            else if (isReplicationImport)
            {
                // Importing the same id again is allowed only for replication imports, which
                // refresh an existing Replication key. An existing key of any other status is
                // returned unchanged and is not saved.
                configurationToImport = GetKeyConfiguration(exportedKey.Id);
                if (configurationToImport.Status != EncryptionKeyStatus.Replication)
                {
                    return GetKeyInfo(configurationToImport);
                }

                // The incoming name replaces the stored one unless the validator reports that it
                // repeats a host name for the current name. The comment is always replaced.
                if (!_replicatedKeyNamesValidator.HasKeyNameRepeatingHostName(configurationToImport.Name, exportedKey.Name))
                {
                    configurationToImport.Name = exportedKey.Name;
                }

                configurationToImport.Comment = exportedKey.Comment;

                // Different key data no longer fits the stored passphrase, so the key is locked:
                // its passphrase is cleared and a locked event is raised.
                if (!string.Equals(configurationToImport.EncryptedKey, exportedKey.EncryptedKey, StringComparison.Ordinal))
                {
                    configurationToImport.EncryptedKey = exportedKey.EncryptedKey;
                    LockKey(configurationToImport);
                }
            }
            else
            {
                throw new InvalidOperationException(EncryptionLocalization.CannotImportExistingKey);
            }

            // SaveKeyConfiguration raises the created event only for ids not yet cached, which
            // here means only the first branch.
            SaveKeyConfiguration(configurationToImport);
            return GetKeyInfo(configurationToImport);
        }

        public virtual EncryptionKeyInfo ImportKey(SerializedExportedKey key, bool isReplicationImport)
        {
            using (var ms = new MemoryStream(key.Bytes))
            {
                // The bytes must hold a DataContractSerializer document of ExportedKey, as written
                // by ExportKeySerialized. If ReadObject returns anything else, the as cast yields
                // null.
                var serializer = new DataContractSerializer(typeof(ExportedKey));
                var exportedKey = serializer.ReadObject(ms) as ExportedKey;
                return ImportKey(exportedKey, isReplicationImport);
            }
        }

        /// <summary>
        /// With overwrite false this is the plain two-argument import. With overwrite true, an
        /// existing id is updated whatever its status and whether or not this is a replication
        /// import.
        /// </summary>
        public virtual EncryptionKeyInfo ImportKey(SerializedExportedKey key, bool isReplicationImport = false, bool overwite = false)
        {
            if (!overwite)
            {
                return ImportKey(key, isReplicationImport);
            }

            ExportedKey exportedKey;
            using (var ms = new MemoryStream(key.Bytes))
            {
                exportedKey = new DataContractSerializer(typeof(ExportedKey)).ReadObject(ms) as ExportedKey;
            }

            // Unknown ids, and input that did not deserialize to an ExportedKey with an id, take
            // the normal import path with its checks.
            if (exportedKey == null || exportedKey.Id == null || !_encryptionKeyConfigurations.ContainsKey(exportedKey.Id))
            {
                return ImportKey(exportedKey, isReplicationImport);
            }

            // An existing key of the same id takes the imported key's data; a changed key is locked until its passphrase is given again.
            CheckIncomingParameter(exportedKey.EncryptedKey, EncryptionLocalization.EncryptionKeyDataCanNotBeEmpty);
            var configuration = GetKeyConfiguration(exportedKey.Id);
            // The stored name is kept; only the comment and, when it differs, the key data are
            // taken from the import.
            configuration.Comment = exportedKey.Comment;
            if (!string.Equals(configuration.EncryptedKey, exportedKey.EncryptedKey, StringComparison.Ordinal))
            {
                configuration.EncryptedKey = exportedKey.EncryptedKey;
                LockKey(configuration);
            }

            SaveKeyConfiguration(configuration);
            return GetKeyInfo(configuration);
        }

        public SerializedExportedKey ExportKeySerialized(string keyId)
        {
            var exportedKey = ExportKey(keyId);

            // Serializes into memory with DataContractSerializer; ImportKey(SerializedExportedKey,
            // ...) reads the same format back.
            using (var ms = new MemoryStream())
            {
                var serializer = new DataContractSerializer(typeof(ExportedKey));
                serializer.WriteObject(ms, exportedKey);
                ms.Flush();
                var serializedExportedKey = new SerializedExportedKey {Bytes = ms.ToArray()};
                return serializedExportedKey;
            }
        }

        public SerializedExportedKey ExportKeySerialized(string keyId, Func<string, string> nameProcessingDelegate)
        {
            var exportedKey = ExportKey(keyId);
            // The delegate renames only the exported copy. ExportKey builds a new object, so the
            // stored key keeps its name.
            exportedKey.Name = nameProcessingDelegate(exportedKey.Name);

            using (var ms = new MemoryStream())
            {
                var serializer = new DataContractSerializer(typeof(ExportedKey));
                serializer.WriteObject(ms, exportedKey);
                ms.Flush();
                var serializedExportedKey = new SerializedExportedKey { Bytes = ms.ToArray() };
                return serializedExportedKey;
            }
        }

        public void ChangePassphrase(string keyId, string newPassphrase)
        {
            // Replication keys are refused. Other keys are re-encrypted under the new passphrase,
            // which then becomes the stored passphrase.
            CheckIncomingParameter(newPassphrase, EncryptionLocalization.EncryptionPassphraseCanNotBeEmpty);

            var item = GetKeyConfiguration(keyId);
            if (item.Status == EncryptionKeyStatus.Replication)
            {
                throw new InvalidOperationException(EncryptionLocalization.CannotChangeReplicationKeyPassphrase);
            }

            try
            {
                // GetPassphrase throws when the key is locked, so a locked key must be unlocked
                // before its passphrase can change. That failure is wrapped like the others below.
                var oldPassphrase = GetPassphrase(item);
                // Re-checks the stored passphrase against the key id; a mismatch throws before
                // anything is re-encrypted or saved.
                VerifyPassphrase(item, oldPassphrase);
                var key = EncryptionActions.Decrypt(item.EncryptedKey, oldPassphrase);
                var encryptedKey = EncryptionActions.Encrypt(key, newPassphrase);

                var encodedNewPassphrase = newPassphrase;

                item.EncryptedKey = encryptedKey;
                item.EncryptedPassphrase = encodedNewPassphrase;
                SaveKeyConfiguration(item);

                // The event lists every agent that references the key.
                var agentsIds = _agentsProvider.AllKnownAgents.Values.Where(x => x.EncryptionKeyId != null && x.EncryptionKeyId == item.Id);
                _eventGenerator.GenerateEvent<EncryptionKeyPassphraseSetEvent, SecurityEventsDetailsInfo>(new SecurityEventsDetailsInfo(item.Name, agentsIds.Select(a => a.Id)));
            }
            catch (Exception e)
            {
                throw new EncryptionKeyException(EncryptionLocalization.SettingOrChangingPassphraseForEncryptionKeyError, keyId, e);
            }
        }

        public EncryptionKeyInfo LockKey(string keyId)
        {
            var item = GetKeyConfiguration(keyId);

            // Universal and Failover keys are returned unchanged. Any other status reaches the
            // private LockKey, which locks only Replication keys.
            if (item.Status != EncryptionKeyStatus.Failover && item.Status != EncryptionKeyStatus.Universal)
            {
                LockKey(item);
            }

            return GetKeyInfo(item);
        }

        public EncryptionKeyInfo UnlockKey(string keyId, string passphrase)
        {
            // Also rejects whitespace-only passphrases, which the shared CheckIncomingParameter
            // would accept.
            if (string.IsNullOrWhiteSpace(passphrase))
            {
                throw new ArgumentException(EncryptionLocalization.EncryptionPassphraseCanNotBeEmpty);
            }

            var item = GetKeyConfiguration(keyId);
            // This is a permanent unlock: it verifies the passphrase, stores it and clears any
            // temporary expiration.
            UnlockKey(item, passphrase);

            var agentsIds = _agentsProvider.AllKnownAgents.Values.Where(x => x.EncryptionKeyId != null && x.EncryptionKeyId == item.Id);
            // The unlocked event is raised even when the key was already unlocked.
            _eventGenerator.GenerateEvent<EncryptionKeyUnlockedEvent, SecurityEventsDetailsInfo>(new SecurityEventsDetailsInfo(item.Name, agentsIds.Select(a => a.Id)));

            return GetKeyInfo(item);
        }

        /// <summary>
        /// Temporary unlock for Replication keys only. The passphrase is stored encrypted under its
        /// own expiry time, and IsLockedKey treats the key as locked again once that time has
        /// passed.
        /// </summary>
        public EncryptionKeyInfo UnlockKey(string keyId, string passphrase, int expiryHours)
        {
            var item = GetKeyConfiguration(keyId);

            if (item.Status != EncryptionKeyStatus.Replication)
            {
                throw new InvalidOperationException(EncryptionLocalization.CannotTemporaryUnlockNonReplicationKey);
            }

            // A key that already holds a permanent passphrase (expiration 0) cannot switch to a
            // temporary unlock. A locked key, or one with a temporary unlock still running, can.
            if (!string.IsNullOrEmpty(item.EncryptedPassphrase) && item.TemporaryEncryptedPassphraseExpiration == 0)
            {
                throw new InvalidDataException(EncryptionLocalization.CannotTemporaryUnlockConstantlyUnlockedKey);
            }

            // Runs before the try block, so its EncryptionKeyException reaches the caller
            // unwrapped.
            VerifyPassphrase(item, passphrase);

            try
            {
                // Local time is used to match IsLockedKey, which compares against
                // DateTime.Now.Ticks. With expiryHours 0 or less, the expiry is already due, so
                // the next IsLockedKey call locks the key.
                var unlockExpiration = DateTime.Now;
                unlockExpiration = unlockExpiration.AddHours(expiryHours);

                var unlockExpirationTicks = unlockExpiration.Ticks;

                // The expiry ticks, formatted as an invariant decimal string, serve as the
                // passphrase that encrypts the real passphrase. GetPassphrase rebuilds the same
                // string from TemporaryEncryptedPassphraseExpiration, so the two fields must
                // always be saved together.
                var key = string.Format(CultureInfo.InvariantCulture, "{0}", unlockExpirationTicks);
                var encryptedPassphrase = EncryptionActions.Encrypt(System.Text.Encoding.UTF8.GetBytes(passphrase), key);
                item.EncryptedPassphrase = encryptedPassphrase;
                item.TemporaryEncryptedPassphraseExpiration = unlockExpirationTicks;
                SaveKeyConfiguration(item);

                var agentsIds = _agentsProvider.AllKnownAgents.Values.Where(x => x.EncryptionKeyId != null && x.EncryptionKeyId == item.Id);

                _eventGenerator.GenerateEvent<EncryptionKeyUnlockedEvent, SecurityEventsDetailsInfo>(new SecurityEventsDetailsInfo(item.Name, agentsIds.Select(a => a.Id)));

                return GetKeyInfo(item);
            }
            catch (Exception e)
            {
                throw new EncryptionKeyException(EncryptionLocalization.SettingTemporaryPassphraseError, keyId, e);
            }
        }

        public EncryptionKeyInfo ChangeKeyStatusToReplication(string keyId)
        {
            var keyConfiguration = GetKeyConfiguration(keyId);

            // Only Universal keys can become Replication keys.
            if (keyConfiguration.Status != EncryptionKeyStatus.Universal)
            {
                throw new InvalidOperationException(EncryptionLocalization.CannotChangeNonUniversalKeyStatusToReplication);
            }

            var agentsUsingTheKey = _agentsProvider.AllKnownAgents.Values.Where(x => x.EncryptionKeyId != null && x.EncryptionKeyId == keyConfiguration.Id).ToArray();
            // Throws when any agent using the key has a type other than Protected; a key that no
            // agent uses passes.
            var containsProtectedAgents = agentsUsingTheKey.Any(x => x.AgentType != AgentType.Protected);
            if (containsProtectedAgents)
            {
                throw new InvalidOperationException(EncryptionLocalization.CannotChangeProtectionKeyStatusToReplicated);
            }

            // Lock state is untouched: the passphrase and any expiration are kept.
            keyConfiguration.Status = EncryptionKeyStatus.Replication;
            SaveKeyConfiguration(keyConfiguration);

            var statusChangedReason = SafeFormatter.Format(EncryptionLocalization.Culture, EncryptionLocalization.ManualStatusChangeReason);
            var stateChangeDetails = new SecurityEventsDetailsInfo(keyConfiguration.Name, agentsUsingTheKey.Select(a => a.Id), keyConfiguration.Status, statusChangedReason);
            _eventGenerator.GenerateEvent<EncryptionKeyStatusChangedEvent, SecurityEventsDetailsInfo>(stateChangeDetails);

            return GetKeyInfo(keyConfiguration);
        }

        public EncryptionKeyInfo ChangeKeyStatusToUniversal(string keyId, string passphrase)
        {
            var keyConfiguration = GetKeyConfiguration(keyId);

            if (keyConfiguration.Status != EncryptionKeyStatus.Replication)
            {
                throw new InvalidOperationException(EncryptionLocalization.CannotChangeNonReplicationKeyStatusToUniversal);
            }

            // A locked or temporarily unlocked key becomes permanently unlocked with the given
            // passphrase, while an already permanent key only has the passphrase checked. Either
            // way, a wrong passphrase throws before the status changes.
            if (IsLockedKey(keyConfiguration) || keyConfiguration.TemporaryEncryptedPassphraseExpiration > 0)
            {
                UnlockKey(keyConfiguration, passphrase);
            }
            else
            {
                VerifyPassphrase(keyConfiguration, passphrase);
            }

            keyConfiguration.Status = EncryptionKeyStatus.Universal;
            SaveKeyConfiguration(keyConfiguration);

            var statusChangedReason = SafeFormatter.Format(EncryptionLocalization.Culture, EncryptionLocalization.ManualStatusChangeReason);

            var agentsIds = _agentsProvider.AllKnownAgents.Values.Where(x => x.EncryptionKeyId != null && x.EncryptionKeyId == keyConfiguration.Id);
            var stateChangeDetails = new SecurityEventsDetailsInfo(keyConfiguration.Name, agentsIds.Select(a => a.Id), keyConfiguration.Status, statusChangedReason);
            _eventGenerator.GenerateEvent<EncryptionKeyStatusChangedEvent, SecurityEventsDetailsInfo>(stateChangeDetails);

            return GetKeyInfo(keyConfiguration);
        }

        public void SaveConfiguration(IServicesConfigurationBackupContainer servicesConfigurationBackupContainer)
        {
            IDictionary<string, EncryptionKeyConfiguration> savedConfiguration;
            using (var reader = _configurationService.GetReader())
            {
                // Reads the persisted settings afresh instead of the cache, so blanking
                // passphrases below leaves the cached instances alone.
                savedConfiguration = reader.ReadAllSettings<EncryptionKeyConfiguration>();
            }

            foreach (var configuration in savedConfiguration)
            {
                var keyConfiguration = configuration.Value;
                // Passphrases are blanked in the backup, so every key restored from it is locked
                // until it is unlocked again.
                keyConfiguration.EncryptedPassphrase = string.Empty;
                servicesConfigurationBackupContainer.WriteObject(keyConfiguration, configuration.Key);
            }
        }

        public virtual void RestoreConfiguration(IServicesConfigurationBackupContainer servicesConfigurationBackupContainer)
        {
            // Every current key's setting is removed first, so keys missing from the backup are
            // gone after the restore.
            foreach (var encryptionKeyConfiguration in _encryptionKeyConfigurations.Values)
            {
                _configurationService.DeleteSingleSetting(encryptionKeyConfiguration.Id);
            }

            _encryptionKeyConfigurations.Clear();

            var dataEntries = servicesConfigurationBackupContainer.GetDataEntries();
            // All entries go through one writer and are committed together, bypassing
            // SaveKeyConfiguration, so no created events are raised for restored keys.
            using (var writer = _configurationService.GetWriter())
            {
                foreach (var dataEntry in dataEntries)
                {
                    var configuration = servicesConfigurationBackupContainer.ReadObject<EncryptionKeyConfiguration>(dataEntry);
                    writer.WriteSetting(dataEntry, configuration);
                }

                writer.CommitChanges();
            }

            // The cache is rebuilt from what was just committed.
            RefreshEncryptionKeyConfigurations();
        }

        public void ValidateEncryptionKey(string keyId)
        {
            // An empty or whitespace id passes, meaning no key; only a non-empty unknown id
            // throws.
            if (!string.IsNullOrWhiteSpace(keyId) && !_encryptionKeyConfigurations.ContainsKey(keyId))
            {
                throw new EncryptionKeyException(EncryptionLocalization.InvalidEncryptionKey);
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _agentsServiceEventsProvider.AgentConverted -= OnAgentConverted;
                _agentsServiceEventsProvider.AgentDeleted -= OnAgentDeleted;
            }

            base.Dispose(disposing);
        }

        private static void CheckIncomingParameter(string s, string exceptionMessage)
        {
            // Null and empty strings are rejected; whitespace passes.
            if (string.IsNullOrEmpty(s))
            {
                throw new ArgumentException(exceptionMessage);
            }
        }

        /// <summary>
        /// Returns baseName if it is unused, otherwise the first free "name (n)". For example, with
        /// "Key" and "Key (1)" taken, "Key" yields "Key (2)". With "Key (3)" taken, "Key (3)"
        /// splits into "Key" and 3, and the loop yields "Key (4)" if that is free.
        /// </summary>
        private string GenerateNonexistentKeyName(string baseName)
        {
            var nameList = _encryptionKeyConfigurations.Values.Select(x => x.Name).ToList();

            if (!nameList.Contains(baseName))
            {
                return baseName;
            }

            var copyNumber = 1;

            var regex = new Regex(@"(.+)\s\((\d+)\)$");
            var match = regex.Match(baseName);
            if (match.Success)
            {
                baseName = match.Groups[1].Value;
                // A number too large for int fails TryParse, so numbering restarts at 1.
                copyNumber = int.TryParse(match.Groups[2].Value, out copyNumber) ? copyNumber : 1;
            }

            string result;
            do
            {
                // The counter increases after formatting, so each pass of the loop tries the next
                // number.
                result = string.Format(CultureInfo.InvariantCulture, "{0} ({1})", baseName, copyNumber++);
            }
            while (nameList.Contains(result));

            return result;
        }

        private string GetPassphrase(EncryptionKeyConfiguration item)
        {
            // Locked keys have no usable passphrase, including those whose temporary unlock has
            // just expired.
            if (IsLockedKey(item))
            {
                throw new InvalidOperationException(EncryptionLocalization.RequestedEncryptionKeyHasNoPassphraseException);
            }

            // Expiration 0 means a permanent unlock, whose passphrase is returned as stored.
            if (item.TemporaryEncryptedPassphraseExpiration == 0)
            {
                return item.EncryptedPassphrase;
            }

            // Rebuilds the decryption string from the stored expiry ticks, formatted the same way
            // as in UnlockKey(string, string, int).
            var key = string.Format(CultureInfo.InvariantCulture, "{0}", item.TemporaryEncryptedPassphraseExpiration);
            var passphrase = System.Text.Encoding.UTF8.GetString(EncryptionActions.Decrypt(item.EncryptedPassphrase, key));

            return passphrase;
        }

        /// <summary>
        /// Every new configuration starts with no temporary expiration; an empty encryptedpass
        /// gives a locked key.
        /// </summary>
        private static EncryptionKeyConfiguration BuildConfiguration(string id, EncryptionKeyStatus status, string name, string encryptedkey, string encryptedpass, string comment)
        {
            return new EncryptionKeyConfiguration
            {
                Id = id,
                Status = status,
                Name = name,
                EncryptedKey = encryptedkey,
                EncryptedPassphrase = encryptedpass,
                Comment = comment,
                TemporaryEncryptedPassphraseExpiration = 0
            };
        }

        private EncryptionKeyInfo GetKeyInfo(EncryptionKeyConfiguration item)
        {
            // Building the info calls IsLockedKey, which can lock an expired temporary unlock, so
            // even listing keys can save settings and raise events. UnlockExpiration holds the
            // stored local-time ticks as a DateTime, or null when no temporary unlock is set.
            var result = new EncryptionKeyInfo
            {
                Id = item.Id,
                Status = item.Status,
                Name = item.Name,
                Comment = item.Comment,
                IsLocked = IsLockedKey(item),
                UnlockExpiration = item.TemporaryEncryptedPassphraseExpiration != 0 ? (DateTime?)new DateTime(item.TemporaryEncryptedPassphraseExpiration) : null,
            };

            return result;
        }

        private EncryptionKeyConfiguration GetKeyConfiguration(string keyId)
        {
            // The empty check comes first because the dictionary indexer throws
            // ArgumentNullException on a null key.
            CheckIncomingParameter(keyId, EncryptionLocalization.EncryptionKeyIdCanNotBeEmpty);

            try
            {
                return _encryptionKeyConfigurations[keyId];
            }
            catch (KeyNotFoundException)
            {
                // A missing id becomes an ArgumentException whose message contains the id.
                throw new ArgumentException(SafeFormatter.Format(CultureInfo.CurrentCulture, EncryptionLocalization.CouldNotFindEncryptionKeyException, keyId));
            }
        }

        private bool IsLockedKey(EncryptionKeyConfiguration item)
        {
            // No stored passphrase means locked. This is the state of fresh imports, restored
            // backups and locked Replication keys.
            if (string.IsNullOrEmpty(item.EncryptedPassphrase))
            {
                return true;
            }

            // A temporary unlock past its expiry is locked at once, which clears and saves the
            // passphrase so later checks take the first branch.
            if (item.TemporaryEncryptedPassphraseExpiration > 0 && item.TemporaryEncryptedPassphraseExpiration < DateTime.Now.Ticks)
            {
                LockKey(item);
                return true;
            }

            return false;
        }

        private void LockKey(EncryptionKeyConfiguration item)
        {
            // Only Replication keys can be locked. Clearing the passphrase and expiration is what
            // makes IsLockedKey report true.
            if (item.Status == EncryptionKeyStatus.Replication)
            {
                item.EncryptedPassphrase = string.Empty;
                item.TemporaryEncryptedPassphraseExpiration = 0;
                SaveKeyConfiguration(item);

                var agentsIds = _agentsProvider.AllKnownAgents.Values.Where(x => x.EncryptionKeyId != null && x.EncryptionKeyId == item.Id);
                _eventGenerator.GenerateEvent<EncryptionKeyLockedEvent, SecurityEventsDetailsInfo>(new SecurityEventsDetailsInfo(item.Name, agentsIds.Select(a => a.Id)));
            }
            else
            {
                throw new InvalidOperationException(EncryptionLocalization.CannotLockNonReplicationKey);
            }
        }

        private void UnlockKey(EncryptionKeyConfiguration item, string passphrase)
        {
            // The passphrase is checked against the key id before being stored, so a wrong one
            // leaves the key unchanged.
            VerifyPassphrase(item, passphrase);

            item.EncryptedPassphrase = passphrase;
            item.TemporaryEncryptedPassphraseExpiration = 0;
            SaveKeyConfiguration(item);
        }

        private void SaveKeyConfiguration(EncryptionKeyConfiguration configuration)
        {
            // The setting is written before the cache is touched, so if the write throws, the
            // cache keeps its old state.
            _configurationService.WriteSingleSetting(configuration.Id, configuration);

            // Checked before AddOrUpdate so that the created event fires only for an id seen for
            // the first time.
            if (!_encryptionKeyConfigurations.ContainsKey(configuration.Id))
            {
                var agents = _agentsProvider.AllKnownAgents.Values.Where(x => x.EncryptionKeyId != null && x.EncryptionKeyId == configuration.Id).ToArray();
                _eventGenerator.GenerateEvent<EncryptionKeyCreatedEvent, SecurityEventsDetailsInfo>(new SecurityEventsDetailsInfo(configuration.Name, agents.Select(x => x.Id), configuration.Status, string.Empty));
            }

            // The given instance replaces any cached one, even a different object with the same
            // id.
            _encryptionKeyConfigurations.AddOrUpdate(configuration.Id, configuration, (s, existingConfiguration) => configuration);
        }

        private static void VerifyPassphrase(EncryptionKeyConfiguration configuration, string passphrase)
        {
            CheckIncomingParameter(passphrase, EncryptionLocalization.EncryptionPassphraseCanNotBeEmpty);
            try
            {
                // A wrong passphrase shows up in one of two ways: decryption throws
                // CryptographicException, or it succeeds but the bytes hash to a value other than
                // the key id.
                var key = EncryptionActions.Decrypt(configuration.EncryptedKey, passphrase);
                var keyGuid = EncryptionActions.GenerateHash(key);

                if (keyGuid != configuration.Id)
                {
                    _logger.Warn("The encryption passphrase is acceptable but not correct");
                    throw new EncryptionKeyException(EncryptionLocalization.EncryptionPassphraseIsInvalid, configuration.Id);
                }
            }
            catch (CryptographicException ex)
            {
                _logger.ErrorException(ex, "The encryption passphrase is invalid");
                throw new EncryptionKeyException(EncryptionLocalization.EncryptionPassphraseIsInvalid, configuration.Id, ex);
            }
        }

        private void OnAgentConverted(object sender, AgentEventArgs eventArgs)
        {
            var agent = eventArgs.Agent;
            // Agents without a key are ignored, and so are keys with Universal status below.
            var encryptionKeyId = eventArgs.Agent.EncryptionKeyId;

            if (string.IsNullOrEmpty(encryptionKeyId))
            {
                return;
            }

            // An agent that names an unknown key id causes an ArgumentException here.
            var keyConfiguration = GetKeyConfiguration(encryptionKeyId);

            if (keyConfiguration.Status == EncryptionKeyStatus.Universal)
            {
                return;
            }

            var agentsUsingTheKey = _agentsProvider.AllKnownAgents.Values.Where(x => x.EncryptionKeyId != null && x.EncryptionKeyId == keyConfiguration.Id);

            // Conversion to Failover needs the key's current passphrase, so a locked key throws
            // here. A temporary unlock becomes permanent before the status changes to Failover.
            if (agent.AgentType == AgentType.Failover)
            {
                var passphrase = GetPassphrase(keyConfiguration);
                UnlockKey(keyConfiguration, passphrase);

                keyConfiguration.Status = EncryptionKeyStatus.Failover;
                SaveKeyConfiguration(keyConfiguration);

                var statusChangedReason = SafeFormatter.Format(EncryptionLocalization.Culture, EncryptionLocalization.AgentFailoverStatusChangeReason, _whiteLabelingService.WhiteLabelingInfo.AgentProductName, agent.DisplayName);

                var stateChangeDetails = new SecurityEventsDetailsInfo(keyConfiguration.Name, agentsUsingTheKey.Select(a => a.Id), keyConfiguration.Status, statusChangedReason);
                _eventGenerator.GenerateEvent<EncryptionKeyStatusChangedEvent, SecurityEventsDetailsInfo>(stateChangeDetails);
            }
            else if (agent.AgentType == AgentType.Protected && !IsKeyUsedByFailOverAgent(keyConfiguration.Id))
            {
                // Conversion to Protected returns the key to Replication only when no Recovery
                // agent still uses it; other agent types change nothing.
                keyConfiguration.Status = EncryptionKeyStatus.Replication;
                SaveKeyConfiguration(keyConfiguration);

                var statusChangedReason = SafeFormatter.Format(EncryptionLocalization.Culture, EncryptionLocalization.AgentFailbackStatusChangeReason, _whiteLabelingService.WhiteLabelingInfo.AgentProductName, agent.DisplayName);
                var stateChangeDetails = new SecurityEventsDetailsInfo(keyConfiguration.Name, agentsUsingTheKey.Select(a => a.Id), keyConfiguration.Status, statusChangedReason);
                _eventGenerator.GenerateEvent<EncryptionKeyStatusChangedEvent, SecurityEventsDetailsInfo>(stateChangeDetails);
            }
        }

        private void OnAgentDeleted(object sender, AgentEventArgs eventArgs)
        {
            var agent = eventArgs.Agent;
            var encryptionKeyId = eventArgs.Agent.EncryptionKeyId;
            // Only deleting a Recovery agent that has a key matters, and only when no other
            // Recovery agent still references that key.
            if (agent.AgentType == AgentType.Recovery && !string.IsNullOrEmpty(encryptionKeyId))
            {
                if (IsKeyUsedByFailOverAgent(encryptionKeyId))
                {
                    return;
                }

                var keyConfiguration = GetKeyConfiguration(encryptionKeyId);

                // Only Failover keys go back to Replication, and their passphrase is left as it
                // is.
                if (keyConfiguration.Status != EncryptionKeyStatus.Failover)
                {
                    return;
                }

                keyConfiguration.Status = EncryptionKeyStatus.Replication;
                SaveKeyConfiguration(keyConfiguration);

                var statusChangedReason = SafeFormatter.Format(EncryptionLocalization.Culture, EncryptionLocalization.AgentDeletedStatusChangeReason, _whiteLabelingService.WhiteLabelingInfo.AgentProductName, agent.DisplayName);
                var agentsUsingTheKey = _agentsProvider.AllKnownAgents.Values.Where(x => x.EncryptionKeyId != null && x.EncryptionKeyId == keyConfiguration.Id);
                var stateChangeDetails = new SecurityEventsDetailsInfo(keyConfiguration.Name, agentsUsingTheKey.Select(a => a.Id), keyConfiguration.Status, statusChangedReason);
                _eventGenerator.GenerateEvent<EncryptionKeyStatusChangedEvent, SecurityEventsDetailsInfo>(stateChangeDetails);
            }
        }

        private bool IsKeyUsedByFailOverAgent(string keyId)
        {
            // Looks for agents of type Recovery. OnAgentConverted and OnAgentDeleted both use it
            // to keep a key in Failover while such an agent remains.
            return _agentsProvider.AllKnownAgents.Values.Any(x => x.AgentType == AgentType.Recovery && x.EncryptionKeyId != null && x.EncryptionKeyId == keyId);
        }

        private void RefreshEncryptionKeyConfigurations()
        {
            IDictionary<string, EncryptionKeyConfiguration> savedConfiguration;
            try
            {
                // The reader returns every stored key configuration keyed by id.
                using (var reader = _configurationService.GetReader())
                {
                    savedConfiguration = reader.ReadAllSettings<EncryptionKeyConfiguration>();
                }
            }
            catch (CryptographicException)
            {
                // A CryptographicException while reading triggers one cleanup of empty encrypted
                // registry values and one retry; a second failure propagates.
                RemoveEmptyRegistryValues();
                using (var reader = _configurationService.GetReader())
                {
                    savedConfiguration = reader.ReadAllSettings<EncryptionKeyConfiguration>();
                }
            }

            // A new dictionary replaces the old one, so anything still holding the previous cache
            // sees no later changes.
            _encryptionKeyConfigurations = new ConcurrentDictionary<string, EncryptionKeyConfiguration>(savedConfiguration, StringComparer.Ordinal);
        }

        private static void RemoveEmptyRegistryValues()
        {
            // If the registry key is missing, there is nothing to clean.
            var registryKey = Registry.LocalMachine.OpenSubKey(ExtendedKeyConfigurationName, RegistryKeyPermissionCheck.ReadWriteSubTree, RegistryRights.FullControl);
            if (registryKey is null)
            {
                return;
            }

            // Only value names that match properties marked with
            // EncryptedConfigurationItemAttribute are candidates for removal.
            var encryptedConfigurationItemProperties = typeof(EncryptionKeyConfiguration).GetProperties()
                .Where(property => property.GetCustomAttributes(true)
                .Any(attribute => attribute is EncryptedConfigurationItemAttribute)).
                Select(property => property.Name).ToList();

            var subKeyNames = registryKey.GetSubKeyNames();
            // Each subkey is opened for writing, and subkeys that fail to open are skipped.
            var subKeys = subKeyNames.Select(subKeyName => registryKey.OpenSubKey(subKeyName, true)).Where(subKey => subKey != null);

            foreach (var subKey in subKeys)
            {
                // Deletes values that are null, empty or not strings and whose name matches an
                // encrypted property; all other values stay in place.
                var encryptedConfigurationItems = subKey.GetValueNames()
                    .Where(valueName => string.IsNullOrEmpty(subKey.GetValue(valueName) as string))
                    .Intersect(encryptedConfigurationItemProperties)
                    .ToList();

                encryptedConfigurationItems.ForEach(subKey.DeleteValue);
            }
        }

        private EncryptionKeyInfoCollection GetFilteredKeys(params EncryptionKeyStatus[] encryptionKeyStatus)
        {
            var infoCollection = new EncryptionKeyInfoCollection();

            // With no statuses given, all keys are returned; otherwise a key is kept when its
            // status matches any of those given.
            var configurationCollection = !encryptionKeyStatus.Any() ? _encryptionKeyConfigurations.Values : _encryptionKeyConfigurations.Values.Where(x => encryptionKeyStatus.Contains(x.Status));
            foreach (var configurationItem in configurationCollection)
            {
                infoCollection.Add(GetKeyInfo(configurationItem));
            }

            return infoCollection;
        }
    }
}
