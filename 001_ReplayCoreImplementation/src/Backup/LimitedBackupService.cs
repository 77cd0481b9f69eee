/*
 * Adds product-limitation checks in front of the base backup service's check-backup, restore and
 * restore-update operations, and passes the request on to the base class only when they pass.
 * Check and restore reject cloud locations when the current version limitation forbids cloud
 * archiving. When encryption key limits are enabled, restore and update read the key ids stored in
 * the backup for the requested core. Those are combined with the keys already known to the
 * encryption key service, and an ApplianceRestrictionException is thrown if the total would exceed
 * the allowed number.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Replay.Common.Implementation.NetworkAccess;
using Replay.Core.Contracts.Backup;
using Replay.Core.Contracts.Backup.Checks;
using Replay.Core.Contracts.Backup.Locations;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.Cloud;
using Replay.Core.Contracts.CoreConfigurationBackupRestore;
using Replay.Core.Contracts.Encryption;
using Replay.Core.Contracts.Limitation;
using Replay.Core.Contracts.Licensing;
using Replay.Core.Contracts.Repositories;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Implementation.Backup.Location;
using Replay.Core.Implementation.Encryption;
using Replay.Localization.Base.Contracts;
using Replay.ServiceHost.Contracts.Configuration;

namespace Replay.Core.Implementation.Backup
{
	[RestoreAfter(typeof(ILicenseService))]
	public class LimitedBackupService : BackupService
	{
		private readonly IVersionLimitationManager _versionLimitationManager;
		private readonly IDiskLayoutHelperFactory _diskLayoutHelperFactory;
		private readonly IBackgroundJobsProvider _backgroundJobsProvider;
		private readonly IEncryptionKeyService _encryptionKeyService;
		/// <summary>
		/// Also passed to the base class; kept here so GetEncryptionKeysFromBackup can verify the
		/// location before reading key ids.
		/// </summary>
		private readonly IBackupHelper _backupHelper;
		
		public LimitedBackupService(IBackgroundJobService backgroundJobService, IBackgroundJobsProvider backgroundJobsProvider, INetworkShareMapper networkShareMapper, IConfigurationService configurationService, IRecoveryPointsProvider recoveryPointsProvider, IRepositoriesProvider repositoriesProvider, ICloudProviderFactory cloudProviderFactory, IDiskLayoutHelperFactory diskLayoutHelperFactory, IEncryptionKeyService encryptionKeyService, IVersionLimitationManager versionLimitationManager, IBackupHelper backupHelper) : base(backgroundJobService, backgroundJobsProvider, networkShareMapper, configurationService, recoveryPointsProvider, repositoriesProvider, cloudProviderFactory, backupHelper)
		{
			_backupHelper = backupHelper;
			_versionLimitationManager = versionLimitationManager;
			_diskLayoutHelperFactory = diskLayoutHelperFactory;
			_backgroundJobsProvider = backgroundJobsProvider;
			_encryptionKeyService = encryptionKeyService;
		}

		public override Guid StartCheckBackup(CheckBackupJobRequest request)
		{
			// The limitation is read on each call and the cloud check comes before the base call,
			// so a forbidden cloud check never starts a job.
			if (!_versionLimitationManager.VersionLimitation.ArchiveLimitations.CanArchiveToCloud && request.Location.IsCloudLocation())
			{
				string message = SafeFormatter.Format(BackupLocalization.Culture, BackupLocalization.ApplianceCloudBackupCheckRestrictionViolation, _versionLimitationManager.VersionLimitation.ProductAlias);
				throw new ApplianceRestrictionException(message);
			}
			
			return base.StartCheckBackup(request);
		}

		public override IBackgroundJob StartRestore(RestoreJobRequest request)
		{
			if (!_versionLimitationManager.VersionLimitation.ArchiveLimitations.CanArchiveToCloud && request.Location.IsCloudLocation())
			{
				string message = SafeFormatter.Format(BackupLocalization.Culture, BackupLocalization.ApplianceCloudBackupRestoreRestrictionViolation, _versionLimitationManager.VersionLimitation.ProductAlias);
				throw new ApplianceRestrictionException(message);
			}

			// The key-limit check runs only when the limitation reports encryption key limits as
			// enabled; otherwise restore goes straight to the base class.
			if (_versionLimitationManager.VersionLimitation.EncryptionKeyLimitations.IsEnabled())
			{
				bool limitViolated = true;
				var backupKeys = GetEncryptionKeysFromBackup(request.Location, request.CoreId);
				var existingKeys = _encryptionKeyService.GetAllKeys();

				// If every key in the backup is already known locally, the restore adds no keys,
				// so the count is skipped even if the existing keys already exceed the limit.
				if (backupKeys.All(bk => existingKeys.Any(ek => ek.Id == bk)))
				{
					limitViolated = false;
				}

				if (limitViolated)
				{
					int missingKeys = existingKeys.Count(x => !backupKeys.Contains(x.Id));
					// This counts the union of local and backup keys. Example: local {A,B,C} and
					// backup {C,D} give missingKeys 2 (A,B) and requiredKeys 2+2=4, which fails
					// against a limit of 3.
					int requiredKeys = missingKeys + backupKeys.Count;
					if (requiredKeys > _versionLimitationManager.VersionLimitation.EncryptionKeyLimitations.NumberOfAllowedEncryptionKeys)
					{
						string message;
						// A limit of zero gets its own message without a number, since no key is
						// allowed at all.
						if (_versionLimitationManager.VersionLimitation.EncryptionKeyLimitations.NumberOfAllowedEncryptionKeys == 0)
						{
							message = SafeFormatter.Format(EncryptionLocalization.Culture,
								EncryptionLocalization.EncryptionKeysAreNotSupported, 
								_versionLimitationManager.VersionLimitation.ProductAlias);
						}
						else
						{
							// Seed-drive restores get the wording about the target core; other
							// restores get the wording about this appliance.
							message = SafeFormatter.Format(EncryptionLocalization.Culture,
								request.IsSeedDrive ? EncryptionLocalization.OnlyNEncryptionKeysAreAcceptableForTargetCoreAppliance : EncryptionLocalization.OnlyNEncryptionKeysAreAcceptableForThisAppliance,
								_versionLimitationManager.VersionLimitation.ProductAlias,
								_versionLimitationManager.VersionLimitation.EncryptionKeyLimitations.NumberOfAllowedEncryptionKeys);
						}

						throw new ApplianceRestrictionException(message);
					}
				}
			}
			
			return base.StartRestore(request);
		}

		public override void UpdateRestore(string jobId, BackupLocation location)
		{
			try
			{
				// Unlike StartRestore there is no early exit when all backup keys exist, so the
				// union count is always compared with the limit here.
				if (_versionLimitationManager.VersionLimitation.EncryptionKeyLimitations.IsEnabled())
				{
					var id = Guid.Parse(jobId);
					// Single throws InvalidOperationException when zero or several active jobs
					// have this id; the catch below turns that into the invalid job id message.
					var job = _backgroundJobsProvider.ActiveJobs.Single(j => j.Id == id);
					// A job whose request is not a RestoreJobRequest throws InvalidCastException
					// here, which is reported as an invalid job type.
					var request = (RestoreJobRequest)job.Request;
					var backupKeys = GetEncryptionKeysFromBackup(location, request.CoreId);
					int missingKeys = _encryptionKeyService.GetAllKeys().Count(x => !backupKeys.Contains(x.Id));
					int requiredKeys = missingKeys + backupKeys.Count;
					if (requiredKeys > _versionLimitationManager.VersionLimitation.EncryptionKeyLimitations.NumberOfAllowedEncryptionKeys)
					{
						string message;
						if (_versionLimitationManager.VersionLimitation.EncryptionKeyLimitations.NumberOfAllowedEncryptionKeys == 0)
						{
							message = SafeFormatter.Format(EncryptionLocalization.Culture,
								EncryptionLocalization.EncryptionKeysAreNotSupported, 
								_versionLimitationManager.VersionLimitation.ProductAlias);
						}
						else
						{
							string format = request.IsSeedDrive ? 
								EncryptionLocalization.OnlyNEncryptionKeysAreAcceptableForTargetCoreAppliance  : 
								EncryptionLocalization.OnlyNEncryptionKeysAreAcceptableForThisAppliance;

							message = SafeFormatter.Format(EncryptionLocalization.Culture, format,
								_versionLimitationManager.VersionLimitation.ProductAlias,
								_versionLimitationManager.VersionLimitation.EncryptionKeyLimitations.NumberOfAllowedEncryptionKeys);
						}
						throw new ApplianceRestrictionException(message);
					}
				}
			}
			catch (InvalidOperationException)
			{
				// The original exception is replaced by a localized message that names the
				// supplied job id.
				throw new InvalidOperationException(SafeFormatter.Format(BackupLocalization.Culture,
					BackupLocalization.InvalidJobId, 
					jobId));
			}
			catch (InvalidCastException)
			{
				throw new InvalidOperationException(BackupLocalization.InvalidJobType);
			}

			// Reached only when no exception was thrown above, so the base update never runs for a
			// restore that breaks the key limit.
			base.UpdateRestore(jobId, location);
		}

		private IList<string> GetEncryptionKeysFromBackup(BackupLocation location, Guid coreId)
		{
			var layoutHelper = _diskLayoutHelperFactory.Create(location);

			// The location is verified before its layout is read for key ids.
			_backupHelper.VerifyBackupLocation(location, false);

			// Key ids are gathered from every segment for the given core, and Distinct makes a key
			// used in several segments count once in the limit arithmetic.
			var keys = layoutHelper.Segments.SelectMany(x => layoutHelper.GetEncryptionKeyIds(x.Number, coreId)).Distinct();
			return keys.ToList();
		}
	}
}
