/*
 * Decides when and how the Core installs a newer build. A lazily started initialization task reads
 * the installed version and patches, loads configuration, handles the first start after an
 * upgrade, and then hooks nightly jobs so that update checks run when they start and automatic
 * upgrades are tried when they complete. Update checks download a manifest, persist it with the
 * check time and any error, and record installed defect fixes or experimental patches that the new
 * build would drop. Upgrades either push a background download-and-install job for executable
 * packages or extract and launch an installer from an already downloaded zip archive. Most public
 * members wait for the initialization task first, so they block until startup work has finished.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using Replay.Common.Contracts.Appliance;
using Replay.Common.Contracts.CollectionAlgorithms;
using Replay.Common.Implementation.Hash;
using Replay.Common.Implementation.Utilities;
using Replay.Common.Implementation.Utilities.ProcessRunner;
using Replay.Common.Ioc;
using Replay.Core.Contracts.AutomaticUpdate;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.Diagnostics;
using Replay.Core.Contracts.Events;
using Replay.Core.Contracts.Licensing;
using Replay.Core.Contracts.NightlyJobs;
using Replay.Core.Contracts.Replication;
using Replay.Core.Implementation.Licensing;
using Replay.Localization.Base.Contracts;
using Replay.Reporting.Contracts;
using Replay.ServiceHost.Contracts.Configuration;
using Replay.ServiceHost.Implementation.Services;
using EventDefinitions = Replay.Core.Contracts.Events.EventDefinitions;

namespace Replay.Core.Implementation.AutomaticUpdate
{
	[SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling", Justification = "It's ok")]
	[DependsOnService(typeof(IReplicationService))]
	public class AutoUpdateService : ConfigurableService<AutoUpdateConfiguration>, IAutoUpdateService 
	{
		/// <summary>
		/// Section name under which the base ConfigurableService stores and reads this service's
		/// configuration.
		/// </summary>
		private const string ServiceConfigurationName = "AutoUpdate";
		/// <summary>
		/// Installer parameter whose integer value, when applied, overrides the update policy in
		/// ApplyInstallerParameters.
		/// </summary>
		private const string UpdatePolicyInstallerParamName = "AutoUpdateType";

		private readonly IExceptionBeautifier _exceptionBeautifier;
		private readonly IBackgroundJobService _backgroundJobService;
		private readonly INightlyJobsService _nightlyJobsService;
		private readonly IManifestResolver _manifestResolver;
		private readonly IEventGenerator _eventGenerator;
		private readonly IPatchDetector _patchDetector;
		private readonly ILocalizationService _localizationService;
		private readonly IRemoteCoresStorage _remoteCoresStorage;
		private readonly IBackgroundJobsProvider _backgroundJobsProvider;
		private readonly ILicenseService _licenseService;
		/// <summary>
		/// Guards the double-checked creation of _initializationTask so that concurrent first
		/// callers share one task.
		/// </summary>
		private readonly object _initializationTaskLock = new object(); 

		private static readonly Replay.Logging.ILogger _logger = Replay.Logging.LoggerFactory.Instance.GetCurrentClassLogger();

		/// <summary>
		/// Written by the initialization task from the installed build; members that compare
		/// versions wait for that task before reading it.
		/// </summary>
		private Version _currentVersion;
		/// <summary>
		/// Filled by the initialization task; FindNotFixedDefectIds and
		/// FindNotFixedExperimentalPatches dereference it without a null check.
		/// </summary>
		private PatchCollection _installedPatches;

		private bool _coreManuallyModified;

		private Task _initializationTask;

		/// <summary>
		/// True while an installer launched by UnzipAndRun is running; HasUpdatesInternal reports
		/// no updates during that time.
		/// </summary>
		private bool _packageInstallerIsRun;

		/// <summary>
		/// Starts with a no-op handler, so invoking the event needs no null check.
		/// </summary>
		public event EventHandler<NewUpdateEventArgs> UpdateFound = (a, b) => { };

		public AutoUpdateService(IConfigurationService configurationService,
			INightlyJobsService nightlyJobsService,
			IManifestResolver manifestResolver,
			IBackgroundJobService backgroundJobService,
			IEventGenerator eventGenerator,
			IPatchDetector patchDetector,
			IExceptionBeautifier exceptionBeautifier,
			IBackgroundJobsProvider backgroundJobsProvider,
			ILocalizationService localizationService,
			IRemoteCoresStorage remoteCoresStorage,
			ILicenseService licenseService)
			: base(configurationService, ServiceConfigurationName, true)
		{
			_nightlyJobsService = nightlyJobsService;
			_manifestResolver = manifestResolver;
			_backgroundJobService = backgroundJobService;
			_eventGenerator = eventGenerator;
			_patchDetector = patchDetector;
			_exceptionBeautifier = exceptionBeautifier;
			_localizationService = localizationService;
			_remoteCoresStorage = remoteCoresStorage;
			_backgroundJobsProvider = backgroundJobsProvider;
			_licenseService = licenseService;
		}

		public bool HasUpdates
		{
			get { return HasUpdatesInternal(); }
		}

		public PrivacyPolicy PrivacyPolicy
		{
			get
			{
				return _licenseService.GetPrivacyPolicy();
			}
		}

		public bool IsMajor
		{
			get
			{
				// HasUpdates waits for initialization and applies all blocking rules, so a blocked
				// update is never reported as major.
				if (!HasUpdates) return false;
				Version AvailableVersion = (Version)this.AvailableVersion;

				Version CurrentVersion = this.CurrentVersion;

				// Compares the major and minor parts independently, for example 6.2 against 6.1
				// gives true, and 7.0 against 6.x also gives true.
				return (AvailableVersion.Major > CurrentVersion.Major || AvailableVersion.Minor > CurrentVersion.Minor);
			}
		}

		public DateTime LastCheck
		{
			get { return CurrentConfiguration.LastCheck; }
		}

		public UpdateState State
		{
			get
			{
				// Waits so the snapshot below never reads versions or the manifest before
				// initialization has set them.
				var task = InitializationTask;
				task.Wait();

				var state = new UpdateState
				{
					CurrentVersion = CurrentVersion,
					AvailableVersion = (Version)AvailableVersion,
					LastCheck = LastCheck,
					HasUpdates = HasUpdates,
					ReleaseNotes = CurrentConfiguration.Manifest.GetReleaseNotesLink(_localizationService.CurrentCulture),
					ErrorMessage = CurrentConfiguration.UpdateCheckErrorMessage,
					SupportCurrentLocation = IsSupportCurrentLocation,
					HasReplicationOntoOlderCores = HasReplicationOntoOlderCores
				};

				return state;
			}
		}

		public bool IsCoreServiceRestarting
		{
			get
			{
				// Only the first running auto-update job is inspected; the restart counts as in
				// progress while its launch-installer child job is running.
				var autoUpdateJob = GetRunningJobs().FirstOrDefault();
				if (autoUpdateJob == null)
				{
					return false;
				}
				var stopCoreJob = autoUpdateJob.ChildJobs.FirstOrDefault(p => p is ILaunchInstallerJob);
				if (stopCoreJob == null)
				{
					return false;
				}
				return stopCoreJob.Status == JobStatus.Running;
			}
		}

		public Version CurrentVersion
		{
			get { return _currentVersion; }
			set { _currentVersion = value; }
		}

		protected ProductVersion AvailableVersion
		{
			get { return CurrentConfiguration.Manifest.GetVersion(_localizationService.CurrentCulture); }
		}

		private Task InitializationTask
		{
			get { return InitializationTaskInternal(); }
		}

		private bool IsSupportCurrentLocation
		{
			// True for the culture with LCID 1033 or when the manifest declares international
			// support for the current culture.
			get { return _localizationService.CurrentCulture.LCID == 1033 || CurrentConfiguration.Manifest.HasInternationalSupportForCulture(_localizationService.CurrentCulture); }
		}

		private bool ShouldUseInternationalManifest
		{
			// Selects the international fixes manifest only for a culture other than LCID 1033
			// that the manifest supports.
			get { return _localizationService.CurrentCulture.LCID != 1033 && CurrentConfiguration.Manifest.HasInternationalSupportForCulture(_localizationService.CurrentCulture); }
		}
		
		private bool HasReplicationOntoOlderCores
		{
			get
			{
				return _remoteCoresStorage.AllSlaveCores.Any(x =>
				{
					// Falls back to GetInfo(true) when GetInfo(false) yields no version; a core
					// whose version stays unknown counts as older and blocks automatic upgrade.
					var version = x.Value.GetInfo(false).Version ?? x.Value.GetInfo(true).Version;
					return version == null || version < (Version)AvailableVersion;
				});
			}
		}

		private AutoUpdateFileType AutoUpdateFileType
		{
			get
			{
				// Chooses the install path from the download link's extension, case-insensitively:
				// "setup.ZIP" and "setup.zip" both give Zip, and a link without a known extension
				// gives Unknown.
				switch (System.IO.Path.GetExtension(CurrentConfiguration.Manifest.DownloadLink).ToUpperInvariant())
				{
					case ".EXE":
						return AutoUpdateFileType.Exe;
					case ".ZIP":
						return AutoUpdateFileType.Zip;
					default:
						return AutoUpdateFileType.Unknown;
				}
			}
		}

		[SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "That's correct")]
		public bool CheckUpdatesInternal(bool nightlyJob)
		{
			// A nightly run with an unaccepted policy returns false quietly, while a manual check
			// throws so the caller can show the localized message.
			if (PrivacyPolicy != PrivacyPolicy.Accepted)
			{
				if (nightlyJob)
				{
					return false;
				}
				_logger.Warn("Privacy Policy has not been accepted, skipping upgrade");
				var message = SafeFormatter.Format(LicensingLocalization.Culture, LicensingLocalization.PrivacyPolicyIsNotAcceptedSkipAutoUpdate);
				throw new PrivacyPolicyNotAcceptedException(message);
			}

			// Nightly runs obey policy and interval; manual checks always download the manifest.
			if (nightlyJob && !ShouldCheckNewVersion())
			{
				return false;
			}

			DownloadManifest();

			if (HasUpdates)
			{
				// The event is raised only for a visible update, so a blocked update produces no
				// notification.
				Report<EventDefinitions.AutoUpdate.UpdateFoundEvent>();
				return true;
			}

			return false;
		}

		public IEnumerable<string> FindNotFixedDefectIds(UpdateFixedIssues fixedIssueManifest)
		{
			// With no installed patches nothing can be lost by upgrading.
			if (!_installedPatches.Any())
			{
				return Enumerable.Empty<string>();
			}

			// Experimental patches that the fixes manifest does not list as included cannot be
			// replaced, so their defect ids are returned at once and the stable comparison is
			// skipped.
			List<Patch> installedExperimentalPatches = _installedPatches.Where(p => p.PatchType == PatchType.Experimental).Where(p => !fixedIssueManifest.ExperimentalPatches.Contains(p.Name, StringComparer.OrdinalIgnoreCase)).ToList();

			if (installedExperimentalPatches.Any())
			{
				_logger.Warn("Found the following experimental patches, which can't be overwritten: \r\n{0}\r\n",
					string.Join(Environment.NewLine, installedExperimentalPatches.Select(p => p.Name)));
				return installedExperimentalPatches.SelectMany(p => p.DefectIds);
			}

			Version AvailableVersion = (Version)this.AvailableVersion;
			// Counts fixes from builds after the current one up to the available one: with current
			// 6.1 and available 6.3, issues listed for 6.2 and 6.3 count, while 6.1 and 6.4 do
			// not.
			List<string> fixedStableDefectIds = fixedIssueManifest.Issues.Where(p => (Version)p.Version > CurrentVersion && (Version)p.Version <= AvailableVersion).SelectMany(p => p.DefectIds).ToList();
			// Experimental patches not listed already returned above, so this set effectively
			// holds the defect ids of non-diagnostic, non-experimental patches.
			IEnumerable<string> installedStableDefectIds = _installedPatches.Where(p => p.PatchType != PatchType.Diagnostic).Where(p => !fixedIssueManifest.ExperimentalPatches.Contains(p.Name, StringComparer.OrdinalIgnoreCase)).SelectMany(p => p.DefectIds);

			if (!fixedStableDefectIds.Any())
			{
				_logger.Warn("No fixed defects in update, which is very strange");
				// With no fixed ids to compare against, every installed stable defect id is
				// treated as not fixed.
				return installedStableDefectIds;
			}

			// For example, installed ids {A, B} against fixed ids {a} leave {B}, since matching
			// ignores case.
			List<string> notFixedDefectIds = installedStableDefectIds.Except(fixedStableDefectIds, StringComparer.OrdinalIgnoreCase).ToList();

			if (notFixedDefectIds.Any())
			{
				_logger.Error("The following defects are not fixed in update: \r\n{0}\r\nUpdate will be skipped", string.Join(Environment.NewLine, notFixedDefectIds));
				return notFixedDefectIds;
			}

			return Enumerable.Empty<string>();
		}

		public IEnumerable<string> FindNotFixedExperimentalPatches(UpdateFixedIssues fixedIssueManifest)
		{
			// Same experimental-patch filter as FindNotFixedDefectIds, but returns patch names,
			// which CheckNotFixedDefectIdsOrExperimentalPatches stores separately.
			if (!_installedPatches.Any())
			{
				return Enumerable.Empty<string>();
			}
			List<Patch> installedExperimentalPatches = _installedPatches.Where(p => p.PatchType == PatchType.Experimental).Where(p => !fixedIssueManifest.ExperimentalPatches.Contains(p.Name, StringComparer.OrdinalIgnoreCase)).ToList();

			if (installedExperimentalPatches.Any())
			{
				_logger.Warn("Found the following experimental patches, which can't be overwritten: \r\n{0}\r\n",
					string.Join(Environment.NewLine, installedExperimentalPatches.Select(p => p.Name)));
				return installedExperimentalPatches.Select(p => p.Name);
			}
			return Enumerable.Empty<string>();
		}

		public bool CheckUpdates()
		{
			// Waits for initialization before a manual check; CheckUpdatesInternal itself also
			// waits through HasUpdates.
			var task = InitializationTask;
			task.Wait();
			return CheckUpdatesInternal(false);
		}

		public override void Initialize()
		{
			// Only starts the initialization task and returns; the base initialization runs inside
			// that task.
			InitializationTaskInternal();
		}

		public void ForceUpgrade()
		{
			ForceUpgradeInternal();
		}

		public bool ShouldCheckNewVersion()
		{
			// An Off policy disables nightly checks regardless of the interval.
			if (CurrentConfiguration.Policy == UpdatePolicy.Off)
			{
				return false;
			}

			// Compares whole dates: with LastCheck on the 10th and IntervalInDays 7, checks resume
			// on the 17th; an interval of 0 allows a check on every nightly run.
			var currentDate = DateTime.Now.Date;
			var lastCheckDate = CurrentConfiguration.LastCheck.Date;
			return currentDate >= lastCheckDate.AddDays(CurrentConfiguration.IntervalInDays);
		}

		protected void StartUpgradeJob()
		{
			// Refuses a second concurrent auto-update job, since both would download and launch
			// installers.
			if (GetRunningJobs().Any())
			{
				_logger.Error("Auto Update Job is already running.");
				return;
			}

			var dnLink = CurrentConfiguration.Manifest.GetDownloadLink(_localizationService.CurrentCulture);
			// A manifest without a download link for the current culture silently starts nothing.
			if (string.IsNullOrEmpty(dnLink)) return;

			var request = new AutoUpdateJobRequest
			{
				DownloadLink = new Uri(dnLink),
				Sha256Hash = CurrentConfiguration.Manifest.GetSha256Hash(_localizationService.CurrentCulture),
				Version = AvailableVersion,
				WaitJobsTimeout = CurrentConfiguration.WaitJobsTimeout,
				StopServiceTimeout = CurrentConfiguration.StopServiceTimeout,
				DownloaderConfiguration = CurrentConfiguration.DownloaderConfiguration
			};

			// The flag is set only when the job finishes successfully; the next initialization
			// then compares versions to decide between cleanup and a failure event.
			_backgroundJobService.PushJobToStart(request)
				.ContinueWith(_ => SetRunningAfterUpgradeFlag(true), JobStatusFlags.Successful, true);
		}

		protected override AutoUpdateConfiguration CreateDefaultConfiguration()
		{
			var configuration = base.CreateDefaultConfiguration();
			// Installer parameters are applied when a default configuration is created, so a fresh
			// configuration already carries the installer's chosen policy.
			return ApplyInstallerParameters(configuration);
		}

		protected override void Dispose(bool disposing)
		{
			// Waits for the initialization task to finish before disposing it, so disposal does
			// not race with startup work.
			base.Dispose(disposing);
			if (_initializationTask != null)
			{
				_initializationTask.Wait();
				_initializationTask.Dispose();
				_initializationTask = null;
			}
		}

		protected override void ApplyConfiguration(AutoUpdateConfiguration oldConfiguration, AutoUpdateConfiguration newConfiguration)
		{
			// Fills missing parts so later code can read Manifest and NotFixedDefectIds without
			// null checks.
			if (newConfiguration.Manifest == null)
			{
				newConfiguration.Manifest = new UpdateManifest();
			}
			if (newConfiguration.NotFixedDefectIds == null)
			{
				newConfiguration.NotFixedDefectIds = new DefectsCollection();
			}
		}

		protected override void CheckConfigurationIsValid(AutoUpdateConfiguration config)
		{
			base.CheckConfigurationIsValid(config);
			// Rejects policy numbers outside the UpdatePolicy enum, such as an integer that maps
			// to no member.
			if (!Enum.IsDefined(typeof(UpdatePolicy), config.Policy))
			{
				throw new InvalidConfigurationException("Invalid update policy", "config");
			}
		}

		protected void DownloadManifest()
		{
			try
			{
				try
				{
					// Asks for the manifest relative to the installed version.
					var manifest = _manifestResolver.GetManifest(CurrentVersion);

					// check for manifest completeness
					if ((Version)manifest.GetVersion(_localizationService.CurrentCulture) == new Version())
					{
						// A manifest whose version for the current culture parses to 0.0 counts as
						// incomplete; the message is stored and the catch below replaces it with
						// the beautified exception detail.
						CurrentConfiguration.UpdateCheckErrorMessage = AutoUpdateLocalization.ManifestIncomplete;
						throw new AutoUpdateException(AutoUpdateLocalization.ManifestIncomplete);
					}

					CurrentConfiguration.Manifest = manifest;
					CurrentConfiguration.UpdateCheckErrorMessage = string.Empty;
					// Runs after the new manifest is stored because the check reads
					// CurrentConfiguration.Manifest.
					CheckNotFixedDefectIdsOrExperimentalPatches();
				}
				catch (Exception ex)
				{
					_logger.ErrorException(ex, "Failed to get manifest");
					// On any failure the previous manifest is discarded, so HasUpdates reports no
					// updates until a later check succeeds; the exception still reaches the
					// caller.
					CurrentConfiguration.Manifest = new UpdateManifest();
					CurrentConfiguration.UpdateCheckErrorMessage = _exceptionBeautifier.PrettyPrintException(ex).Detail;
					throw;
				}
			}
			finally
			{
				// Runs on success and failure alike, so LastCheck always advances and the nightly
				// interval is measured from the last attempt.
				CurrentConfiguration.LastCheck = DateTime.Now;
				WriteConfiguration(CurrentConfiguration);
			}
		}

		[SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Initialization cannot fail, if updates cannot be fetched user will know about it when he tries to check.")]
		protected Task InitializationTaskInternal()
		{
			// Double-checked locking: the unlocked test avoids the lock once the task exists, and
			// the locked test stops two threads from each starting a task.
			if (_initializationTask == null)
			{
				lock (_initializationTaskLock)
				{
					if (_initializationTask == null)
					{
						_initializationTask = Task.Factory.StartNew(() =>
						{
							_currentVersion = UpdateManifest.GetInstalledVersion();
							_coreManuallyModified = false;

							if (_coreManuallyModified)
							{
								_logger.Warn("Core contains manually modified binaries");
							}
							else
							{
								_installedPatches = _patchDetector.GetInstalledPatches();

								if (_installedPatches.Any())
								{
									_logger.Info("Found installed patches: \r\n{0}",
										string.Join<string>(Environment.NewLine, _installedPatches.Select(p => p.Name)));
								}
							}

							// Base configuration loading happens here, inside the task, so callers
							// that wait on the task see a loaded configuration.
							base.Initialize();

							// Applies installer parameters to a clone and writes only when
							// something changed, avoiding a configuration write on every start.
							var appliedConfiguration = ApplyInstallerParameters(
								DataContractCloning.Clone(CurrentConfiguration));

							if (!CurrentConfiguration.Equals(appliedConfiguration))
							{
								WriteConfiguration(appliedConfiguration);
							}

							// The flag was set after a successful upgrade job; it is cleared first
							// so the post-upgrade handling runs once.
							if (CurrentConfiguration.RunningAfterUpgrade)
							{
								SetRunningAfterUpgradeFlag(false);

								// Equal versions mean the new build is running and the downloaded
								// installer can go; any other result is reported as a failed
								// update.
								if (CurrentVersion == (Version)AvailableVersion)
								{
									DeleteInstallerAfterUpgrade();
								}
								else
								{
									Report<EventDefinitions.AutoUpdate.UpdateFailedEvent>();
								}
							}

							// Nightly jobs first refresh update information, then try an automatic
							// upgrade after they complete.
							_nightlyJobsService.NightlyJobsStarted += (sender, args) => CheckUpdatesSafe();
							_nightlyJobsService.NightlyJobsCompleted += (sender, args) => TryRunAutomaticUpgrade();
						});
						// The continuation runs whether or not the task succeeded, and any error
						// from this first check is logged rather than rethrown.
						_initializationTask.ContinueWith(a =>
						{
							try
							{
								// cannot use CheckUpdates here, because it waits for intialization task to complete, which leads to infinite deadlock
								CheckUpdatesInternal(true);

							}
							catch (Exception e)
							{
								_logger.ErrorException(e, "Failed to fetch update information");
							}
						});
					}
				}
			}

			return _initializationTask;
		}

		private bool HasUpdatesInternal(bool checkZipPackageExistance = true)
		{
			var task = InitializationTask;
			task.Wait();

			if ((Version)AvailableVersion > CurrentVersion)
			{
				// Blocked while an auto-update job runs, while installed fixes or experimental
				// patches would be lost, on unsupported appliance hardware, or while a zip
				// installer is running.
				var isUpdateBlocked =
					!(!GetRunningJobs().Any() && !CurrentConfiguration.NotFixedDefectIds.Any() &&
					 !CurrentConfiguration.NotFixedExperimentalPatches.Any() && IsRunningOnSupportedHardware()) ||
					_packageInstallerIsRun;
				if (isUpdateBlocked)
				{
					return false;
				}

				// For zip packages the update only counts once the archive exists locally, unless
				// the caller skips that test.
				if (checkZipPackageExistance
					&&
					AutoUpdateFileType == AutoUpdateFileType.Zip)
				{
					return NewZipArchiveAvailableInternal();
				}
				return true;
			}

			return false;
		}

		private void ForceUpgradeInternal(bool unzipAndRun = true)
		{
			var task = InitializationTask;
			// Waits so the manifest download below works against the real installed version.
			task.Wait();

			if (PrivacyPolicy != PrivacyPolicy.Accepted)
			{
				_logger.Warn("Privacy Policy has not been accepted, skipping upgrade");
				var message = SafeFormatter.Format(LicensingLocalization.Culture, LicensingLocalization.PrivacyPolicyIsNotAcceptedSkipAutoUpdate);
				throw new PrivacyPolicyNotAcceptedException(message);
			}

			// Fetches a fresh manifest first; a fetch failure throws out of this method before any
			// upgrade starts.
			DownloadManifest();

			// The archive test is skipped here because the zip path below handles a missing
			// archive itself.
			if (!HasUpdatesInternal(false))
			{
				_logger.Warn("No new updates found, skipping upgrade");
				return;
			}

			switch (AutoUpdateFileType)
			{
				case AutoUpdateFileType.Zip:
					// A manual upgrade extracts and runs an existing archive; the automatic path
					// only starts a download job when no archive is present yet, and does nothing
					// when one already exists.
					if (unzipAndRun)
					{
						UnzipAndRun();
					}
					else
					{
						if (!NewZipArchiveAvailableInternal())
						{
							StartUpgradeJob();
						}
					}
					break;
				case AutoUpdateFileType.Exe:
					StartUpgradeJob();
					break;
				default:
					_logger.Error("The {0} auto update file type is not supported", AutoUpdateFileType);
					// Unknown package types are logged and then rejected with an exception.
					throw new NotImplementedException();
			}
		}

		private void SetRunningAfterUpgradeFlag(bool isRunning)
		{
			CurrentConfiguration.RunningAfterUpgrade = isRunning;
			// Persisted immediately so the flag survives the service restart the installer causes.
			WriteConfiguration(CurrentConfiguration);
		}

		[SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "That's correct")]
		private void CheckUpdatesSafe()
		{
			try
			{
				CheckUpdatesInternal(true);
			}
			catch (Exception e)
			{
				_logger.ErrorException(e, "Failed to check updates");
			}
		}

		private void TryRunAutomaticUpgrade()
		{
			// Automatic upgrade needs a visible non-major update, policy AutoAlways or Auto with a
			// zip package, a supported culture, and no replication targets running an older or
			// unknown version.
			if (HasUpdatesInternal(false) && !IsMajor
				&&
				(CurrentConfiguration.Policy == UpdatePolicy.AutoAlways ||
				 ((CurrentConfiguration.Policy == UpdatePolicy.Auto) && AutoUpdateFileType == AutoUpdateFileType.Zip))
				&& IsSupportCurrentLocation
				&& !HasReplicationOntoOlderCores)
			{
				if (PrivacyPolicy != PrivacyPolicy.Accepted)
				{
					_logger.Warn("Privacy Policy has not been accepted, skipping upgrade");
					var message = SafeFormatter.Format(LicensingLocalization.Culture, LicensingLocalization.PrivacyPolicyIsNotAcceptedSkipAutoUpdate);
					throw new PrivacyPolicyNotAcceptedException(message);
				}
				if (AutoUpdateFileType == AutoUpdateFileType.Zip)
				{
					// Zip packages go through the download-only path, while executables use the
					// full upgrade path.
					ForceUpgradeInternal(false);
				}
				else
				{
					ForceUpgrade();
				}
			}
		}

		[SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "That's correct")]
		private void DeleteInstallerAfterUpgrade()
		{
			// Looks in the temporary folder for a file named like the last segment of the manifest
			// download link; nothing happens when it is absent.
			var installerPath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), System.IO.Path.GetFileName(CurrentConfiguration.Manifest.DownloadLink));
			if (!System.IO.File.Exists(installerPath))
				return;

			_logger.Debug("Auto update is finished and installer file is not needed any more and will be deleted '{0}'", installerPath);
			Task.Factory.StartNew(() =>
			{
				const int retries = 3;
				const int secondsInMs = 1000;
				// Waits grow with the attempt number: 5 seconds after the first failure, 10 after
				// the second; a third failure is logged as an error and the file stays.
				int delay = 5 * secondsInMs;

				for (int tryLeft = 1; tryLeft <= retries; ++tryLeft)
				{
					try
					{
						System.IO.File.Delete(installerPath);
						_logger.Info("Installer file has been deleted.");

					    return;
					}
					catch (Exception e)
					{
						if (tryLeft == retries)
						{
                            _logger.ErrorException(e, "Failed to delete installer file.");
                        }
                        else
                        {
							_logger.WarnException(e, "Failed to delete installer file after upgrade (attempt {0} of {1})", tryLeft, retries);
							System.Threading.Thread.Sleep(delay * tryLeft);
                        }
                    }
				}
			});
		}

		[SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "I'd like to catch exception of any type here")]
		private void CheckNotFixedDefectIdsOrExperimentalPatches()
		{
			UpdateManifest manifest = CurrentConfiguration.Manifest;
			// Nothing is analysed when the manifest describes the installed version.
			if ((Version)manifest.GetVersion(_localizationService.CurrentCulture) != CurrentVersion)
			{
				// Clears previous results first so an update that no longer conflicts is
				// unblocked.
				CurrentConfiguration.NotFixedDefectIds.Clear();
				CurrentConfiguration.NotFixedExperimentalPatches.Clear();
				// Fixes are fetched only when patches are installed and the selected manifest,
				// international or not, does not ask to skip the fixed-defects manifest.
				if ((ShouldUseInternationalManifest && !manifest.ManifestInternational.SkipFixedDefectsManifest && _installedPatches != null && _installedPatches.Any()) || (!ShouldUseInternationalManifest && !manifest.SkipFixedDefectsManifest && _installedPatches != null && _installedPatches.Any()))
				{
					UpdateFixedIssues fixedIssuesManifest;
					try
					{
						fixedIssuesManifest = _manifestResolver.GetUpdateFixes(CurrentVersion, ShouldUseInternationalManifest);
					}
					catch (Exception exception)
					{
						// A fetch failure is logged as a warning and analysis continues with a
						// new, unfilled UpdateFixedIssues instead of aborting the manifest
						// download.
						fixedIssuesManifest = new UpdateFixedIssues();
						_logger.WarnException(exception, "Unable to get update fixes");
					}
					IEnumerable<string> notFixedDefectIds = FindNotFixedDefectIds(fixedIssuesManifest);
					IEnumerable<string> notFixedExperimentalPatches = FindNotFixedExperimentalPatches(fixedIssuesManifest);
					CurrentConfiguration.NotFixedDefectIds.AddRange(notFixedDefectIds.Select((string p) => new Defect
					{
						Id = p
					}));
					CurrentConfiguration.NotFixedExperimentalPatches.AddRange(notFixedExperimentalPatches.Select((string e) => new ExperimentalPatch
					{
						Name = e
					}));
				}
			}
		}

		private void Report<TEvent>() where TEvent : EventBase<EventDefinitions.AutoUpdate.AutoUpdateEventDetailsInfo>, new()
		{
			// Every event carries the available version as text.
			_eventGenerator.GenerateEvent<TEvent, EventDefinitions.AutoUpdate.AutoUpdateEventDetailsInfo>(new EventDefinitions.AutoUpdate.AutoUpdateEventDetailsInfo(AvailableVersion.ToString()));
		}

		private bool IsRunningOnSupportedHardware()
		{
			// Hardware limits apply only to appliances; a manifest without a model list allows
			// every model, and names match case-insensitively.
			if (!ApplianceModelConfiguration.IsAppliance) return true;

			var supportedAppliances = CurrentConfiguration.Manifest.SupportedApplianceModels;
			if (supportedAppliances == null || !supportedAppliances.Any()) return true;

			var thisApplianceHardware = ApplianceModelConfiguration.ServerModelName;

			return supportedAppliances.Any(sah => string.Equals(sah, thisApplianceHardware, StringComparison.OrdinalIgnoreCase));
		}

		private IEnumerable<AutoUpdateJob> GetRunningJobs()
		{
			return _backgroundJobsProvider.GetRunningJobs<AutoUpdateJob>();
		}

		private void UnzipAndRun()
		{
			// A missing archive is only logged; the download is left to StartUpgradeJob.
			if (!NewZipArchiveAvailableInternal())
			{
				_logger.Warn("Can not find zip package");
				return;
			}

			var path = GetZipArchivePath();
			// Compares with the manifest's Sha256Hash property, not the culture-specific hash used
			// for download jobs.
			if (!CheckIfHashValid(path, CurrentConfiguration.Manifest.Sha256Hash))
			{
				_logger.Warn("The zip package seems to be corrupted since it's Sha256 hash " +
				             "doesn't correspond to the expected one.");
				return;
			}

			// Exact, case-sensitive comparison: a file ending in ".ZIP" is hash-checked but not
			// extracted.
			if (System.IO.Path.GetExtension(path) != ".zip")
			{
				return;
			}

			var extractionPath = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(path), System.IO.Path.GetFileNameWithoutExtension(path));
			// Removes an earlier extraction because ExtractToDirectory throws when a target file
			// already exists.
			if (System.IO.Directory.Exists(extractionPath))
			{
				System.IO.Directory.Delete(extractionPath, true);
			}

			ZipFile.ExtractToDirectory(path, extractionPath);

			// Single throws unless the top level of the extracted folder holds exactly one
			// executable.
			var packageInstaller = System.IO.Directory.GetFiles(extractionPath, "*.exe").Single();
			var processRunnerFactory = new ProcessRunnerFactory();
			var runner = processRunnerFactory.Create(new System.Diagnostics.ProcessStartInfo(packageInstaller)
			{
				WorkingDirectory = extractionPath
			}, null, true);
			// Set before starting the process so HasUpdatesInternal blocks new updates from launch
			// until the Exited handler clears it.
			_packageInstallerIsRun = true;
			runner.Exited += (sender, e) =>
			{
				runner.Dispose();
				_packageInstallerIsRun = false;
			};
			runner.Start();
		}

		private string GetZipArchivePath()
		{
			var downloadFileName = System.IO.Path.GetFileName(CurrentConfiguration.Manifest.DownloadLink);
			// Returns null when the link has no file name; File.Exists then returns false, so
			// callers treat it as no archive.
			if (string.IsNullOrEmpty(downloadFileName))
			{
				return null;
			}
			var archivePath = System.IO.Path.Combine(CurrentConfiguration.DownloaderConfiguration.DestinationFolder, downloadFileName);
			return archivePath;
		}

		private bool NewZipArchiveAvailableInternal()
		{
			var zipPackageLocation = GetZipArchivePath();
			if (System.IO.File.Exists(zipPackageLocation))
			{
				return true;
			}

			return false;
		}

		private static bool CheckIfHashValid(string filePath, string expectedHash)
		{
			using (var hashCalculator = new Sha256HashCalculator())
			{
				var zipPackageHash = hashCalculator.ComputeHashForFile(filePath);
				// Case-insensitive comparison, so the expected hash matches regardless of hex
				// letter case.
				return String.Equals(zipPackageHash, expectedHash, StringComparison.OrdinalIgnoreCase);
			}
		}

		private AutoUpdateConfiguration ApplyInstallerParameters(AutoUpdateConfiguration configuration)
		{
			// Applied only when the configuration service reports the AutoUpdateType parameter as
			// existing and unused; otherwise the configuration is returned unchanged.
			if (base.ConfigurationService.IsExistingInstallerParameter(UpdatePolicyInstallerParamName)
				&&
				base.ConfigurationService.IsUnusedInstallerParameter(UpdatePolicyInstallerParamName, (int)UpdatePolicy.Auto))
			{
				configuration.Policy =
					(UpdatePolicy)
						base.ConfigurationService.GetInstallerParameter<int>(UpdatePolicyInstallerParamName, (int)UpdatePolicy.Auto);
				// An Off policy also sets IntervalInDays to 0.
				if (configuration.Policy == UpdatePolicy.Off)
				{
					configuration.IntervalInDays = 0;
				}
			}
			return configuration;
		}
	}
}
