/*
 * Enforces a per-product cap on encryption keys around the base key service, checking it before
 * keys are created, imported or restored from a configuration backup. Every check goes through
 * ThrowIfNumberOfEncryptionKeysNotAllowed, which reads the current limit from the version
 * limitation manager and throws ApplianceRestrictionException. The check runs only while the
 * limitation is enabled; otherwise each override defers to the base class unchanged. A failed
 * check is logged as a warning and rethrown, so the base operation never runs.
 */
using System;
using System.Globalization;
using System.Linq;
using Replay.Core.Contracts;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.CoreConfigurationBackupRestore;
using Replay.Core.Contracts.Encryption;
using Replay.Core.Contracts.Events;
using Replay.Core.Contracts.Limitation;
using Replay.Core.Contracts.Licensing;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Logging;
using Replay.Localization.Base.Contracts;
using Replay.ServiceHost.Contracts.Configuration;
using Replay.Common.WhiteLabeling.Contracts;
using Replay.ServiceHost.Implementation.Configuration;

namespace Replay.Core.Implementation.Encryption
{
    [RestoreAfter(typeof(ILicenseService))]
    [BackupConfigurationName(typeof(EncryptionKeyService))]
    public class LimitedEncryptionKeyService : EncryptionKeyService
    {
        public LimitedEncryptionKeyService(
            IConfigurationService config, 
            IAgentsProvider agentsProvider, 
            IAgentsServiceEventsProvider agentsServiceEventsProvider,
            IRecoveryPointsProvider recoveryPointsProvider, 
            IWhiteLabelingService whiteLabelingService, 
            IEventGenerator eventGenerator,
            IReplicatedKeyNamesValidator replicatedKeyNamesValidator,
            IBackgroundJobsProvider backgroundJobsProvider,
            IVersionLimitationManager versionLimitationManager)
                : base(config, agentsProvider, agentsServiceEventsProvider, recoveryPointsProvider, 
                    whiteLabelingService, eventGenerator, replicatedKeyNamesValidator, backgroundJobsProvider)
        {
            _versionLimitationManager = versionLimitationManager;
        }

        public override EncryptionKeyInfo CreateKey(string name, string passphrase, string comment)
        {

            // With the limitation disabled, creation goes straight to the base service with no
            // count check.
            if (_versionLimitationManager.VersionLimitation.EncryptionKeyLimitations.IsEnabled())
            {
                try
                {
                    // Checks the count the Core would reach after adding this key: with 3 existing
                    // keys and a limit of 3, 4 > 3 throws before the base creates anything.
                    ThrowIfNumberOfEncryptionKeysNotAllowed(EncryptionKeyCount + 1);
                }
                catch (ApplianceRestrictionException e)
                {
                    _logger.WarnException(e, SafeFormatter.Format(CultureInfo.InvariantCulture, "Identified an attempt to create a new encryption key when the limit is reached for this {0}.", _versionLimitationManager.VersionLimitation.ProductAlias));
                    // Rethrown unchanged, so callers still receive the
                    // ApplianceRestrictionException with its localized message.
                    throw;
                }
            }

            return base.CreateKey(name, passphrase, comment);
        }

        public override EncryptionKeyInfo ImportKey(ExportedKey exportedKey, bool isReplicationImport)
        {
            if (_versionLimitationManager.VersionLimitation.EncryptionKeyLimitations.IsEnabled())
            {
                // A key already on the Core adds nothing to the count, so re-importing it is
                // allowed even at the limit.
                var is_key_already_present = false;

                try
                {
                    // ValidateEncryptionKey returning normally is what marks the key as present;
                    // an EncryptionKeyException means it is absent and the limit must be checked.
                    ValidateEncryptionKey(exportedKey.Id);
                    is_key_already_present = true;
                }
                catch (EncryptionKeyException ek)
                {
                    _logger.DebugException(ek, string.Format(CultureInfo.InvariantCulture, "Encryption key {0} is not present on the Core.", exportedKey.Id));
                }

                if (!is_key_already_present)
                {
                    try
                    {
                        // isReplicationImport only chooses the message that names the target Core;
                        // the limit applied is the same.
                        ThrowIfNumberOfEncryptionKeysNotAllowed(EncryptionKeyCount + 1, isReplicationImport);
                    }
                    catch (ApplianceRestrictionException e)
                    {
                        _logger.WarnException(e, SafeFormatter.Format(CultureInfo.InvariantCulture, "Identified an attempt to import a new encryption key when the limit is reached for this {0}.", _versionLimitationManager.VersionLimitation.ProductAlias));
                        throw;
                    }
                }
            }

            return base.ImportKey(exportedKey, isReplicationImport);
        }

        public override EncryptionKeyInfo GetKeyInfo(string keyId)
        {
            try
            {
                return base.GetKeyInfo(keyId);
            }
            catch (ArgumentException e)
            {
                // The limit is checked only after a failed lookup, and against the current count
                // rather than count + 1: with a limit of 0, or more keys than allowed, the
                // restriction exception replaces the lookup error.
                if (_versionLimitationManager.VersionLimitation.EncryptionKeyLimitations.IsEnabled())
                {
                    ThrowIfNumberOfEncryptionKeysNotAllowed(EncryptionKeyCount);
                }

                // Otherwise a new ArgumentException is thrown that carries only the original
                // message.
                throw new ArgumentException(e.Message);
            }
        }
        
        public override void RestoreConfiguration(IServicesConfigurationBackupContainer servicesConfigurationBackupContainer)
        {
            if (_versionLimitationManager.VersionLimitation.EncryptionKeyLimitations.IsEnabled())
            {
                // Each data entry in the backup container counts as one key; for example, 5
                // entries against a limit of 3 throws before base.RestoreConfiguration runs.
                var numberOfEncryptionKeysOnConfigurationBackup = servicesConfigurationBackupContainer.GetDataEntries().Count();
                try
                {
                    ThrowIfNumberOfEncryptionKeysNotAllowed(numberOfEncryptionKeysOnConfigurationBackup);
                }
                catch (ApplianceRestrictionException e)
                {
                    _logger.WarnException(e, string.Format(CultureInfo.InvariantCulture, "Identified an attempt to restore encryption service configuration that is invalid for this {0}.", _versionLimitationManager.VersionLimitation.ProductAlias));
                    throw;
                }
            }

            base.RestoreConfiguration(servicesConfigurationBackupContainer);
        }

        private void ThrowIfNumberOfEncryptionKeysNotAllowed(int numberOfEncryptionKeys, bool isReplicationImport = false)
        {
            var numberOfAllowedEncryptionKeys = _versionLimitationManager.VersionLimitation.EncryptionKeyLimitations.NumberOfAllowedEncryptionKeys;
            // A limit of 0 means the product supports no keys at all, so every request fails with
            // the not-supported message, even one for a count of 0.
            if (numberOfAllowedEncryptionKeys == 0)
            {
                var errorMessage = SafeFormatter.Format(EncryptionLocalization.Culture, EncryptionLocalization.EncryptionKeysAreNotSupported, _versionLimitationManager.VersionLimitation.ProductAlias);
                throw new ApplianceRestrictionException(errorMessage);
            }

            // A count equal to the limit passes; only a count strictly above it fails.
            if (numberOfEncryptionKeys > _versionLimitationManager.VersionLimitation.EncryptionKeyLimitations.NumberOfAllowedEncryptionKeys)
            {
                var errorMessage = SafeFormatter.Format(EncryptionLocalization.Culture,
                    isReplicationImport ? EncryptionLocalization.OnlyNEncryptionKeysAreAcceptableForTargetCoreAppliance : EncryptionLocalization.OnlyNEncryptionKeysAreAcceptableForThisAppliance,
                    _versionLimitationManager.VersionLimitation.ProductAlias, 
                    _versionLimitationManager.VersionLimitation.EncryptionKeyLimitations.NumberOfAllowedEncryptionKeys);
                throw new ApplianceRestrictionException(errorMessage);
            }
        }

        #region private fields

        /// <summary>
        /// Source of the product alias, the enabled flag and the allowed key count, all read fresh
        /// on each call.
        /// </summary>
        private readonly IVersionLimitationManager _versionLimitationManager;
        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

        #endregion
    }
}
