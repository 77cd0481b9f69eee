/*
 * Installs, upgrades, removes and inspects a Windows storage service on a local or remote host
 * through WMI. Every operation opens its own connection through Connect, which picks either a
 * credentialed remote wrapper or the default local one and validates it before returning it. The
 * host checks, destination path checks and drive benchmarks gather localized messages and throw
 * them together as one O3EServerInstallationException. Install and removal run msiexec on the host
 * and turn non-zero exit codes into messages. The typed configuration is shared state across
 * calls: ValidateO3EDeploymentDestinations stores the paths and a cached volume list, and
 * DeployService later reads those paths.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management;
using System.Reflection;
using System.Text;
using System.Threading;
using Replay.Common.Contracts.Metadata;
using Replay.Common.Contracts.Metadata.Storage;
using Replay.Common.Contracts.Metadata.System;
using Replay.Common.Contracts.Storage;
using Replay.Common.Contracts.WmiApi;
using Replay.Common.Contracts.WmiApi.Environment;
using Replay.Common.Contracts.WmiApi.Services;
using Replay.Common.Implementation.Utilities;
using Replay.Common.O3E.Phantom.Contracts;
using Replay.Common.O3E.Phantom.Contracts.Storage;
using Replay.Core.Contracts.O3E.Phantom;
using Replay.Core.Contracts.O3E.Phantom.O3EServiceDeployment;
using Replay.Core.Implementation.O3E.Phantom.O3EServiceDeployment.Resources;
using Replay.Localization.Base.Contracts;
using Replay.Logging;

namespace Replay.Core.Implementation.O3E.Phantom.O3EServiceDeployment.Windows
{
	/// <summary>
	/// Windows flavour of the deploy session; all state beyond the injected services lives in the
	/// configuration object held by the base class.
	/// </summary>
	public class O3EDeploySessionWindows : O3EDeploySessionBase, IO3EDeploySession
	{
		#region Members
		/// <summary>
		/// The backslash and its doubled form are used by DirectoryExists, because a backslash
		/// inside a WQL string literal must be written twice.
		/// </summary>
		private const string DirectorySeparatorString = @"\";
		private const string DirectorySeparatorWmiQueryString = @"\\";
		/// <summary>
		/// Filled in by DirectoryExists with the escaped path, so the path must already have its
		/// backslashes doubled and its quotes escaped.
		/// </summary>
		private const string CheckIfDirectoryExistsQuery = "select * from Win32_Directory where Name = '{0}'";

		/// <summary>
		/// ValidateRemoteHostSuits needs at least one installed .NET Framework at or above 4.5.2.
		/// </summary>
		private static readonly Version _requiredFrameworkVersion = new Version(4, 5, 2);

		private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

		private readonly IWmiWrapperFactory _wmiWrapperFactory;
		private readonly IWindowsPrivilegesChecker _privilegesChecker;
		/// <summary>
		/// Optional folder holding the installer and fio.exe; when null, both are looked up under
		/// Installers\StorageServer\Windows beside the parent of the assembly folder.
		/// </summary>
		private readonly string _installersLocation;
		#endregion

		#region C'Tor
		public O3EDeploySessionWindows(IWmiWrapperFactory wmiWrapperFactory, IWindowsPrivilegesChecker privilegesChecker,
			IO3ESessionFactory sessionFactory, IO3ERepositoryService repositoryService, string installersLocation = null)
			: base(repositoryService, sessionFactory)
		{
			_wmiWrapperFactory = wmiWrapperFactory;
			_privilegesChecker = privilegesChecker;
			_installersLocation = installersLocation;
		}
		#endregion

		#region Properties
		/// <summary>
		/// Casts the base configuration on every access, so a configuration of another type fails
		/// here with an InvalidCastException.
		/// </summary>
		private O3EDeployConfigurationWindows SpecificConfiguration
		{
			get
			{
				return (O3EDeployConfigurationWindows)Configuration;
			}
		}
		#endregion

		#region Public
		/// <summary>
		/// Gives one of three answers: installation required when neither key service is found, the
		/// base state when the services can be started, or upgrade required when the MSI product is
		/// registered but the services cannot be used.
		/// </summary>
		public override TargetMachineInfo GetServiceState()
		{
			// CheckServiceExists also returns false when the connection fails, so an unreachable
			// host is reported as needing installation rather than raising an error.
			if (!CheckServiceExists())
			{
				_logger.Info("Service is not present on remote machine.");
				return new TargetMachineInfo
				{
					TargetMachineState = TargetMachineState.InstallationRequired,
					OperationSystemType = Configuration.IsLinux() ? OSType.Linux : OSType.Windows
				};
			}

			if (TryStartService())
			{
				try
				{
					// A timeout from the base query is swallowed so that control falls through to
					// the upgrade check below.
					return base.GetServiceState();
				}
				catch (TimeoutException)
				{
				}
			}
		
			try
			{
				// Throws unless the product is registered with an install location; the catch
				// below turns that into ServicePresentButUnavailable.
				EnsureServiceInstalledByCore();
				// The mode is written back into the shared configuration so that later steps run
				// as an upgrade.
				Configuration.ServiceDeployMode = O3EServiceDeployMode.UpgradeRequired;
				return new TargetMachineInfo
				{
					TargetMachineState = TargetMachineState.UpgradeRequired,
					OperationSystemType = Configuration.IsLinux() ? OSType.Linux : OSType.Windows
				};
			}
			catch (Exception)
			{
				_logger.Info("Service is present on remote machine but start attempt failed.");
				throw new O3EServerInstallationException(O3ELocalization.ServicePresentButUnavailable);
			}
		}

		public void DeployService()
		{
			DeployO3EServiceInternal(SpecificConfiguration, false);
		}

		public void RemoveService()
		{
			RemoveO3EServiceInternal(SpecificConfiguration, false);
		}

		/// <summary>
		/// Uninstalls in upgrade mode unless only installation is required, then reinstalls; if the
		/// main service is still present but disabled after removal, the reinstall is not
		/// attempted.
		/// </summary>
		public void UpgradeService()
		{
			if (!SpecificConfiguration.InstallOnlyRequired)
				RemoveO3EServiceInternal(SpecificConfiguration, true);
			var service = GetServiceInfo(SpecificConfiguration);
			// GetServiceInfo returns null on any failure, so a missing service or a failed query
			// lets the reinstall go ahead.
			if (service != null && service.StartMode == StartMode.Disabled)
			{
				throw new O3EServerInstallationException(SafeFormatter.Format(O3ELocalization.Culture, O3ELocalization.O3EServiceDisabledAfterRemoving,
					SpecificConfiguration.HostName));
			}
			DeployO3EServiceInternal(SpecificConfiguration, true);
		}

		/// <summary>
		/// Every failure, including the two verification throws inside the try, is logged and
		/// surfaced as the same ServiceInstallationNotVerified exception.
		/// </summary>
		public void EnsureServiceInstalledByCore()
		{
			try
			{
				var wmiWrapper = Connect(SpecificConfiguration);
				// The braces are stripped for the MSI product lookup, while
				// RemoveO3EServiceInternal passes the braced form to msiexec.
				string productGuid = "{D7279D7F-11E4-420F-A5EA-759B48B01D70}".TrimStart('{').TrimEnd('}');
				var productInfo = wmiWrapper.GetProductInfoFromMsi(productGuid);

				if (productInfo == null)
					throw new O3EServerInstallationException(Resources.O3EDeploymentLocalization.ServiceInstallationNotVerified);

				if (String.IsNullOrEmpty(productInfo.InstallLocation))
					throw new O3EServerInstallationException(Resources.O3EDeploymentLocalization.ServiceInstallationNotVerified);
			}
			catch (Exception e)
			{
				_logger.TraceException(e, "Couldn't get install info from remote machine. This often means that product is not installed");
				throw new O3EServerInstallationException(Resources.O3EDeploymentLocalization.ServiceInstallationNotVerified);
			}
		}

		/// <summary>
		/// Each service is checked first and started only if it is not reported as running. The
		/// first two are best effort and only logged. The last three are attempted in this fixed
		/// order, and the first one that can't be started makes the method return false without
		/// trying the rest.
		/// </summary>
		public bool TryStartService()
		{
			var wmiWrapper = Connect(SpecificConfiguration);

			if (!CheckServiceStatus(wmiWrapper, "ocalogsvc") && !TryStartService(wmiWrapper, "ocalogsvc"))
			{
				_logger.Info("Couldn't start ocarina logger service");
			}

			if (!CheckServiceStatus(wmiWrapper, "ocauisvc") && !TryStartService(wmiWrapper, "ocauisvc"))
			{
				_logger.Info("Couldn't start ocarina GUI service");
			}

			if (!CheckServiceStatus(wmiWrapper, "sc_server") && !TryStartService(wmiWrapper, "sc_server"))
				return false;

			if (!CheckServiceStatus(wmiWrapper, "ocaconfigsvc") && !TryStartService(wmiWrapper, "ocaconfigsvc"))
				return false;

			if (!CheckServiceStatus(wmiWrapper, "ocafsd") && !TryStartService(wmiWrapper, "ocafsd"))
				return false;

			return true;
		}

		[SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Why do we still have this obsolete, annoying rule?!")]
		public bool CheckServiceExists()
		{
			try
			{
				var wmiWrapper = Connect(SpecificConfiguration);
				var serviceInfo = wmiWrapper.GetServiceInfo("ocafsd");
				var loggerServiceInfo = wmiWrapper.GetServiceInfo("ocaconfigsvc");
				return serviceInfo != null || loggerServiceInfo != null;
			}
			catch (Exception e)
			{
				_logger.TraceException(e, "Failed to check if O3E service exists on remote machine.");
				return false;
			}
		}

		[SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "I need all.")]
		public bool TryConnect(bool throwOnInvalidCredentials = true)
		{
			try
			{
				Connect(SpecificConfiguration);
				return true;
			}
			catch (Exception e)
			{
				if (e.InnerException is UnauthorizedAccessException && throwOnInvalidCredentials)
				{
					throw new WmiException(O3ELocalization.ConnectionFailedInvalidCreds);
				}

				_logger.TraceException(e, "Failed to connect to remote machine with WMI.");
				return false;
			}
		}

		/// <summary>
		/// Admin rights, remote registry access, OS family and framework version are hard failures
		/// thrown at once, in that order. The RAM and core checks only collect messages, and both
		/// are thrown together at the end as the same exception type.
		/// </summary>
		public void ValidateRemoteHostSuits()
		{
			var wmiWrapper = Connect(SpecificConfiguration);

			if (!_privilegesChecker.IsUserAdmin(SpecificConfiguration.HostName, SpecificConfiguration.FullUserName,
				SpecificConfiguration.Password))
			{
				_logger.Trace("User has no administrators privileges for deploy.");
				throw new O3EServerInstallationException(SafeFormatter.Format(O3ELocalization.Culture, O3ELocalization.UserHasNoAdministrativePrivileges,
					SpecificConfiguration.FullUserName, SpecificConfiguration.HostName));
			}

			if (!_privilegesChecker.IsUserHasAccessToRemoteRegistry(SpecificConfiguration.HostName, SpecificConfiguration.FullUserName,
				SpecificConfiguration.Password))
			{
				_logger.Trace("User has no administrators privileges for deploy.");
				throw new O3EServerInstallationException(SafeFormatter.Format(O3ELocalization.Culture, O3ELocalization.UserHasNoRemoteRegistryAccess,
					SpecificConfiguration.FullUserName, SpecificConfiguration.HostName));
			}

			var warningMessages = string.Empty;
			if (!CheckSystemVersionIsSupported(wmiWrapper))
			{
				throw new O3EServerInstallationException(O3ELocalization.O3EDeployWrongOS);
			}

			if (!wmiWrapper.GetInstalledNetFrameworks().Any(x => x.Version >= _requiredFrameworkVersion))
			{
				throw new O3EServerInstallationException(O3ELocalization.O3EDeployNoFramework);
			}

			var memoryRestrictions = wmiWrapper.GetAmountOfRam();
			// 17179869184 bytes is 16 GiB; for example an 8 GiB host with 2 cores gets both the
			// memory and the core message concatenated into one exception.
			if (memoryRestrictions < 17179869184ul)
			{
				warningMessages += string.Format(CultureInfo.InvariantCulture, O3ELocalization.O3EDeployMemoryLimit,
					BytesFormatter.Format(17179869184ul),
					BytesFormatter.Format(memoryRestrictions));
			}

			var processorRestrictions = wmiWrapper.GetAmountOfProcessorCores();
			if (processorRestrictions < 4u)
			{
				warningMessages += string.Format(CultureInfo.InvariantCulture, O3ELocalization.O3EDeployProcessorCoresLimit,
					4u, processorRestrictions);
			}
			if (!string.IsNullOrEmpty(warningMessages))
				throw new O3EServerInstallationException(warningMessages);
		}

		/// <summary>
		/// The repository path is always benchmarked, while the dictionary and journal paths are
		/// tested only when given. Slow-disk messages for every failing path are joined into one
		/// exception.
		/// </summary>
		public void TestRepositoryDrivesPerformance(string repositoryPath, string journalsPath, string dictionaryPath)
		{
			var wmiWrapper = Connect(SpecificConfiguration);
			var result = string.Empty;

			if (!TestDrivePerformance(wmiWrapper, repositoryPath))
			{
				result += string.Format(CultureInfo.InvariantCulture, O3ELocalization.DiskTooSlow, repositoryPath);
			}

			if (!string.IsNullOrEmpty(dictionaryPath))
			{
				if (!TestDrivePerformance(wmiWrapper, dictionaryPath))
				{
					result += string.Format(CultureInfo.InvariantCulture, O3ELocalization.DiskTooSlow, dictionaryPath);
				}
			}

			if (!string.IsNullOrEmpty(journalsPath))
			{
				if (!TestDrivePerformance(wmiWrapper, journalsPath))
				{
					result += string.Format(CultureInfo.InvariantCulture, O3ELocalization.DiskTooSlow, journalsPath);
				}
			}

			if (!string.IsNullOrEmpty(result))
			{
				// Clearing the cached volumes makes the next ValidateO3EDeploymentDestinations
				// query the host again.
				SpecificConfiguration.Volumes = null;
				throw new O3EServerInstallationException(result);
			}
		}

		[SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Wish you had an AI, maybe then you could understand that it's needed, but since you have none, I'll just suppress you.")]
		public void ValidateO3EDeploymentDestinations(string repositoryPath, string journalsPath, string dictionaryPath,
			string installPath = null)
		{
			// The paths are stored before any validation, so the configuration keeps them even
			// when this method throws.
			SpecificConfiguration.O3EVolumePath = repositoryPath;
			SpecificConfiguration.DictionaryFilePath = dictionaryPath;
			SpecificConfiguration.JournalVolumePath = journalsPath;
			SpecificConfiguration.InstallationDirectory = installPath;

			// Rejects nesting in either direction. A trailing separator is appended so that Uri
			// treats both as directories: C:\App and C:\App\Repo clash, while C:\Data and C:\DataX
			// do not.
			if (SpecificConfiguration.InstallationDirectory != null && !string.IsNullOrEmpty(SpecificConfiguration.O3EVolumePath))
			{
				var installationPath =
					new Uri(SpecificConfiguration.InstallationDirectory.TrimEnd(Path.DirectorySeparatorChar).Trim(Path.AltDirectorySeparatorChar) +
					        Path.DirectorySeparatorChar);
				var repoPath =
					new Uri(
						SpecificConfiguration.O3EVolumePath.TrimEnd(Path.DirectorySeparatorChar).Trim(Path.AltDirectorySeparatorChar) +
						Path.DirectorySeparatorChar);

				if (installationPath.IsBaseOf(repoPath) || repoPath.IsBaseOf(installationPath))
				{
					throw new O3EServerInstallationException(O3ELocalization.O3EDeployPathErrorSingleFolder);
				}
			}

			var wmiWrapper = Connect(SpecificConfiguration);
			var result = string.Empty;
			// The volume list is queried only once and cached until a failed validation clears it.
			if (SpecificConfiguration.Volumes == null)
			{
				SpecificConfiguration.Volumes = wmiWrapper.GetVolumeInfos().ToList();
			}

			// The required free space is 104857600 bytes (100 MiB) for the install and journal
			// paths, 536870912000 (500 GiB) for the repository and 139586437120 (130 GiB) for the
			// dictionary. An empty install or repository path still yields a no-path message,
			// while the dictionary and journal paths are optional.
			result += CheckDeploymentPath(wmiWrapper, SpecificConfiguration.InstallationDirectory, 104857600ul,
				O3ELocalization.O3EDeployInstallPathInvalid);
			result += CheckDeploymentPath(wmiWrapper, SpecificConfiguration.O3EVolumePath,
				536870912000ul, O3ELocalization.O3EDeployRepositoryPathInvalid);

			if (!string.IsNullOrEmpty(SpecificConfiguration.DictionaryFilePath))
			{
				result += CheckDeploymentPath(wmiWrapper, SpecificConfiguration.DictionaryFilePath,
					139586437120ul, O3ELocalization.O3EDeployDictionaryPathInvalid);
			}

			if (!string.IsNullOrEmpty(SpecificConfiguration.JournalVolumePath))
			{
				result += CheckDeploymentPath(wmiWrapper, SpecificConfiguration.JournalVolumePath,
					104857600ul, O3ELocalization.O3EDeployJournalsPathInvalid);
			}

			if (!string.IsNullOrEmpty(result))
			{
				SpecificConfiguration.Volumes = null;
				throw new O3EServerInstallationException(result);
			}
		}

		/// <summary>
		/// Tries the native registry view first and then the Wow6432Node view, and succeeds if
		/// either holds a complete structure.
		/// </summary>
		public bool IsRepositoryStructureValid()
		{
			return IsRepositoryStructureValidInternal(@"SOFTWARE\Quest\Storage-Server") ||
				IsRepositoryStructureValidInternal(@"SOFTWARE\Wow6432Node\Quest\Storage-Server");
		}
		#endregion

		#region Implemented - Internal
		[SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Why do we still have this obsolete, annoying rule?!")]
		public bool IsRepositoryStructureValidInternal(string registryKey)
		{
			try
			{
				var wmiWrapper = Connect(SpecificConfiguration);

				var o3eVolumePath = wmiWrapper.GetStringRegistryValue(registryKey, "DELLRDASVC_VOLUME");
				var journalVolumePath = wmiWrapper.GetStringRegistryValue(registryKey, "R3_DISK_JOURNAL_PATH");
				var dictionaryVolumePath = wmiWrapper.GetStringRegistryValue(registryKey, "R3_DICTIONARY_PATH");

				if (string.IsNullOrEmpty(o3eVolumePath) || string.IsNullOrEmpty(journalVolumePath) || string.IsNullOrEmpty(dictionaryVolumePath))
				{
					return false;
				}

				return DirectoryExists(o3eVolumePath, wmiWrapper) && DirectoryExists(journalVolumePath, wmiWrapper) &&
				       DirectoryExists(dictionaryVolumePath, wmiWrapper);
			}
			catch (Exception)
			{
				//Should be better then to log every time when check for old structure failed
				return false;
			}
		}

		/// <summary>
		/// Resolves the installer path, copies it to a temp folder on a remote host (a local host
		/// uses it in place), runs msiexec quietly and waits for it without cancellation.
		/// </summary>
		private void DeployO3EServiceInternal(O3EDeployConfigurationWindows configuration, bool isUpgrade)
		{
			var wmiWrapper = Connect(configuration);
			var location = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? Directory.GetCurrentDirectory();
			// Example: with the assembly in X\bin and no override, the installer folder is
			// X\Installers\StorageServer\Windows.
			var installersDirectoryPath = _installersLocation ?? Path.Combine(Directory.GetParent(location).FullName, @"Installers\StorageServer\Windows");
			var installerLocalLocation = Path.Combine(installersDirectoryPath, "Storage-Server.msi");
			var installerRemoteLocation = NetworkHelper.IsLocalHostStatic(configuration.HostName)
				? installerLocalLocation
				:  wmiWrapper.CopyFileToTempLocation(installerLocalLocation, "installers", wmiWrapper.HostName, wmiWrapper.UserName, wmiWrapper.Password);

			string command;
			if (isUpgrade)
			{
				// An upgrade passes only the upgrade property and none of the path or key-length
				// properties.
				command = string.Format(CultureInfo.InvariantCulture, "msiexec.exe /i \"{0}\" /qn {1}", installerRemoteLocation,
					"PRODUCT_UPGRADE=\"1\"");
			}
			else
			{
				// Missing optional paths default under the repository and are written back into
				// the configuration. With D:\Repo, the journal becomes
				// D:\Repo\ocaroot\journals\journal and the dictionary becomes D:\Repo\ocaroot.
				if (String.IsNullOrEmpty(configuration.JournalVolumePath))
				{
					configuration.JournalVolumePath = string.Format(CultureInfo.InvariantCulture, @"{0}\ocaroot\journals\journal", configuration.O3EVolumePath);
				}

				if (String.IsNullOrEmpty(configuration.DictionaryFilePath))
				{
					configuration.DictionaryFilePath = string.Format(CultureInfo.InvariantCulture, @"{0}\ocaroot", configuration.O3EVolumePath);
				}

				command = string.Format(CultureInfo.InvariantCulture,
						"msiexec.exe /i \"{0}\" /qn {1}=\"{2}\" {3}=\"{4}\" {5}=\"{6}\" {7}=\"{8}\" {9}=\"{10}\"", installerRemoteLocation,
						"DELLRDASVC_VOLUME", configuration.O3EVolumePath,
						"INSTALLDIR", configuration.InstallationDirectory,
						"KEY_LENGTH", configuration.KeyLength,
						"R3_DICTIONARY_PATH", configuration.DictionaryFilePath,
						"R3_DISK_JOURNAL_PATH", configuration.JournalVolumePath);
			}

			var errorCode = wmiWrapper.CreateProcessAndWaitForExit(command, CancellationToken.None);
			if (errorCode == 0)
			{
				return;
			}

			// An undefined enum value prints as its number, so the two strings match and the
			// generic message with the raw code is used instead; a defined value gets its
			// localized description.
			var message =
				((InstallationExitCode)errorCode).ToString() != errorCode.ToString(CultureInfo.InvariantCulture)
					? ((InstallationExitCode)errorCode).GetEnumDescription(O3EDeploymentLocalization.Culture)
					: SafeFormatter.Format(CultureInfo.InvariantCulture, O3EDeploymentLocalization.ServiceInstallationFailedWindows, errorCode);
			throw new O3EServerInstallationException(message);
		}

		/// <summary>
		/// Uninstalls by product code, adding the upgrade property only when isUpgrade is set; exit
		/// codes are translated the same way as in DeployO3EServiceInternal.
		/// </summary>
		private void RemoveO3EServiceInternal(O3EDeployConfigurationWindows configuration, bool isUpgrade)
		{
			var wmiWrapper = Connect(configuration);
			var command = string.Format(CultureInfo.InvariantCulture, "msiexec.exe /x {0} /qn {1}", "{D7279D7F-11E4-420F-A5EA-759B48B01D70}",
					isUpgrade ? "PRODUCT_UPGRADE=\"1\"" : string.Empty);
			var errorCode = wmiWrapper.CreateProcessAndWaitForExit(command, CancellationToken.None);
			if (errorCode == 0)
			{
				return;
			}

			var message =
				((InstallationExitCode)errorCode).ToString() != errorCode.ToString(CultureInfo.InvariantCulture)
					? ((InstallationExitCode)errorCode).GetEnumDescription(O3EDeploymentLocalization.Culture)
					: SafeFormatter.Format(CultureInfo.InvariantCulture, O3EDeploymentLocalization.ServiceInstallationFailedWindows, errorCode);
			throw new O3EServerInstallationException(message);
		}

		[SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Why do we still have this obsolete, annoying rule?!")]
		private static bool CheckServiceStatus(IWmiServices wmiWrapper, string serviceName)
		{
			try
			{
				var service = wmiWrapper.GetServiceInfo(serviceName);
				return service.Started;
			}
			catch (Exception e)
			{
				_logger.TraceException(e, "Failed to get service: '{0}' status on remote machine.", serviceName);
				return false;
			}
		}

		[SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Why do we still have this obsolete, annoying rule?!")]
		private ServiceInfo GetServiceInfo(O3EDeployConfigurationWindows configuration)
		{
			try
			{
				var wmiWrapper = Connect(configuration);
				var serviceInfo = wmiWrapper.GetServiceInfo("ocafsd");
				return serviceInfo;
			}
			catch (Exception e)
			{
				_logger.TraceException(e, "Failed to get service: '{0}' status on remote machine.", "ocafsd");
				return null;
			}
		}

		[SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Why do we still have this obsolete, annoying rule?!")]
		private static bool TryStartService(IWmiWrapper wmiWrapper, string serviceName)
		{
			try
			{
				wmiWrapper.StartService(serviceName, false);
				return true;
			}
			catch (Exception e)
			{
				_logger.TraceException(e, "Failed to start service: '{0}' on remote machine.", serviceName);
				return false;
			}
		}

		#endregion

		#region Private
		/// <summary>
		/// Uses credentials only when both user name and password are set and the host is not
		/// local; otherwise it falls back to the default local wrapper. ValidateConnect runs before
		/// the wrapper is returned, so connection failures surface here, and each call builds a new
		/// wrapper.
		/// </summary>
		private IWmiWrapper Connect(O3EDeployConfigurationWindows configuration)
		{
			IWmiWrapper wrapper;
			if (!string.IsNullOrEmpty(configuration.UserName) && !string.IsNullOrEmpty(configuration.Password)
				&& !NetworkHelper.IsLocalHostStatic(configuration.HostName))
			{
				wrapper = _wmiWrapperFactory.Create(configuration.HostName, configuration.FullUserName, configuration.Password, true);
			}
			else
			{
				wrapper = _wmiWrapperFactory.Create();
			}

			wrapper.ValidateConnect();
			return wrapper;
		}

		/// <summary>
		/// Copies fio to a remote host when needed and creates a TestTools folder under the tested
		/// path. It then runs two 60-second fio runs through PowerShell on a 5G file with 4k
		/// blocks, first sequential write and then random write. The method returns true only if
		/// both runs exit 0.
		/// </summary>
		private bool TestDrivePerformance(IWmiWrapper wmiWrapper, string path)
		{
			var location = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? Directory.GetCurrentDirectory();
			var installersDirectoryPath = _installersLocation ?? Path.Combine(Directory.GetParent(location).FullName, @"Installers\StorageServer\Windows");
			var fioLocalLocation = Path.Combine(installersDirectoryPath, "fio.exe");
			var fioRemoteLocation = NetworkHelper.IsLocalHostStatic(SpecificConfiguration.HostName)
				? fioLocalLocation
				: wmiWrapper.CopyFileToTempLocation(fioLocalLocation, "TestTools", wmiWrapper.HostName, wmiWrapper.UserName, wmiWrapper.Password);

			var remoteTestPath = Path.Combine(path, "TestTools");
			var remoteFolderCreationResult = wmiWrapper.CreateFolder(remoteTestPath, string.Empty);

			// A non-zero result from CreateFolder is waited on with WaitProcess before the
			// benchmark starts.
			if (remoteFolderCreationResult != 0)
			{
				wmiWrapper.WaitProcess(remoteFolderCreationResult, CancellationToken.None);
			}

			// The script pulls the write IOPS figure from fio's JSON output and exits 1 below the
			// threshold. Sequential writes need 2000 IOPS and random writes 850, so a drive at
			// 2500 and 700 passes the first run and fails the second.
			var fioArguments = string.Format(CultureInfo.InvariantCulture,
				@" & \""{0}\"" --randrepeat=1 --ioengine=windowsaio --direct=1 --gtod_reduce=1 --name=test --filename=testFile --bs=4k --iodepth=256 --size=5G --readwrite=write --ramp_time=4 --runtime=60 --time_based --thread --output-format=json > result ; $res=[int][regex]::Match((cat result), \""write. : .*?.iops. : ([0-9]+)\"").Captures.Groups[1].Value ; echo $res > res ; if ($res -lt {1}) {{ exit 1 }}",
				fioRemoteLocation, 2000);
			var command = string.Format(CultureInfo.InvariantCulture, "powershell \"{0}\"", fioArguments);
			var result = wmiWrapper.CreateProcessAndWaitForExit(command, CancellationToken.None, remoteTestPath);

			fioArguments = string.Format(CultureInfo.InvariantCulture,
				@" & \""{0}\"" --randrepeat=1 --ioengine=windowsaio --direct=1 --gtod_reduce=1 --name=test --filename=testFile --bs=4k --iodepth=256 --size=5G --readwrite=randwrite --ramp_time=4 --runtime=60 --time_based --thread --output-format=json > result ; $res=[int][regex]::Match((cat result), \""write. : .*?.iops. : ([0-9]+)\"").Captures.Groups[1].Value ; echo $res > res ; if ($res -lt {1}) {{ exit 1 }}",
				fioRemoteLocation, 850);
			command = string.Format(CultureInfo.InvariantCulture, "powershell \"{0}\"", fioArguments);
			// The second run always happens, even when the first has already failed.
			var result2 = wmiWrapper.CreateProcessAndWaitForExit(command, CancellationToken.None, remoteTestPath);

			// The test folder is always removed; the fio temp folder is removed only when fio was
			// copied, which the path comparison detects.
			wmiWrapper.RemoveFolder(remoteTestPath, string.Empty, true, false);
			// only fio in temp folder so just remove it
			if (! String.Equals(fioRemoteLocation, fioLocalLocation, StringComparison.OrdinalIgnoreCase))
				wmiWrapper.RemoveFolder(Path.GetDirectoryName(fioRemoteLocation), string.Empty, true, false);
			return result == 0 && result2 == 0;
		}

		/// <summary>
		/// Returns an empty string when the path is fine, otherwise one message built from
		/// errorFormat for the first check that fails, in the order shown.
		/// </summary>
		private string CheckDeploymentPath(IWmiWrapper wmiWrapper, string path, ulong requiredSpace, string errorFormat)
		{
			if (string.IsNullOrEmpty(path))
			{
				return string.Format(CultureInfo.InvariantCulture, errorFormat, O3EDeploymentLocalization.PathErrorNoPath);
			}

			var invalidPathChars = CollectInvalidCharacters(path, Path.GetInvalidPathChars());
			if (invalidPathChars.Length > 0)
			{
				return string.Format(CultureInfo.InvariantCulture, errorFormat,
					string.Format(CultureInfo.InvariantCulture, O3EDeploymentLocalization.PathErrorInvalidChars, string.Join(",", invalidPathChars)));
			}

			if (!Path.IsPathRooted(path))
			{
				return string.Format(CultureInfo.InvariantCulture, errorFormat, O3EDeploymentLocalization.PathErrorNoVolume);
			}

			// Matches volumes whose name appears anywhere in the path, ignoring case, and takes
			// the longest. With volumes C:\ and C:\Mount\, the path C:\Mount\Repo resolves to
			// C:\Mount\.
			var invalidVolume = (SpecificConfiguration.Volumes.Where(x => path.ToUpperInvariant().Contains(x.Name.ToUpperInvariant()))
				.OrderByDescending(x => x.Name.Length)).FirstOrDefault();
			if (invalidVolume == null)
			{
				return string.Format(CultureInfo.InvariantCulture, errorFormat, O3EDeploymentLocalization.PathErrorNoVolume);
			}

			// Rejects a drive root such as D:\, whose root and path are both D: after trimming.
			if (string.Equals(Path.GetPathRoot(path).TrimEnd(Path.DirectorySeparatorChar), path.TrimEnd(Path.DirectorySeparatorChar),
				StringComparison.OrdinalIgnoreCase))
			{
				return string.Format(CultureInfo.InvariantCulture, errorFormat, O3EDeploymentLocalization.PathErrorRootDirectory);
			}

			var trimmedPath = path.TrimEnd(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar);
			// Splitting on separators and ":\" exposes empty names; D:\a\\b yields an empty
			// segment between the doubled backslashes and is rejected.
			var splittedPath = trimmedPath.Split(new[]
			{
				Path.AltDirectorySeparatorChar.ToString(CultureInfo.InvariantCulture),
				Path.DirectorySeparatorChar.ToString(CultureInfo.InvariantCulture), ":\\"
			}, StringSplitOptions.None);
			if (splittedPath.Any(string.IsNullOrWhiteSpace))
			{
				return string.Format(CultureInfo.InvariantCulture, errorFormat, O3EDeploymentLocalization.PathErrorEmptyDirectoryName);
			}

			var driveName = Path.GetPathRoot(path).TrimEnd(Path.DirectorySeparatorChar);
			// Builds the WQL Drive and Path values: the drive prefix is removed, the outer
			// separators are trimmed, separators are replaced with the doubled constant and quotes
			// are escaped.
			var localPath = path.Replace(driveName, string.Empty)
				.TrimStart(Path.DirectorySeparatorChar)
				.TrimEnd(Path.DirectorySeparatorChar)
				.Replace(Path.DirectorySeparatorChar.ToString(CultureInfo.InvariantCulture),
					O3EServiceDeploymentConstants.DoubledDirectorySeparatorChar)
				.Replace("'", "\\'");
			localPath = string.IsNullOrEmpty(localPath) ? string.Empty : localPath + O3EServiceDeploymentConstants.DoubledDirectorySeparatorChar;

			// A directory or file found directly inside the target means it is not empty; a target
			// that does not exist yet matches nothing and passes.
			if (wmiWrapper.IsAnyObject(string.Format(
					CultureInfo.InvariantCulture,
					"select * from CIM_Directory where Drive='{0}' and Path='\\\\{1}'",
					driveName,
					localPath),
					true)
					||
				wmiWrapper.IsAnyObject(string.Format(
					CultureInfo.InvariantCulture,
					"select * from CIM_DataFile  where Drive='{0}' and Path='\\\\{1}'",
					driveName,
					localPath),
					true))
			{
				return string.Format(CultureInfo.InvariantCulture, errorFormat, O3EDeploymentLocalization.PathErrorNotEmptyDirectory);
			}

			// Only NTFS volumes are accepted.
			if (invalidVolume.FileSystem != FileSystemType.NTFS)
			{
				return string.Format(CultureInfo.InvariantCulture, errorFormat,
					string.Format(CultureInfo.InvariantCulture, O3EDeploymentLocalization.UnsuportedFileSystemWindows, invalidVolume.FileSystem));
			}

			// Free space is compared against the matched volume, not the folder itself.
			if (invalidVolume.FreeSpace < requiredSpace)
			{
				return string.Format(CultureInfo.InvariantCulture, errorFormat,
					string.Format(CultureInfo.InvariantCulture, O3ELocalization.O3EDeployHardDiskNotEnoghtSpace,
					invalidVolume.Name, BytesFormatter.Format(invalidVolume.FreeSpace), BytesFormatter.Format(requiredSpace)));
			}

			return string.Empty;
		}

		/// <summary>
		/// The OS must be a server family at or above the Windows Server 2016 enum value.
		/// </summary>
		private static bool CheckSystemVersionIsSupported(IWmiEnvironment wmiWrapper)
		{
			var info = wmiWrapper.GetOSInfo();
			return info.OsFamily >= OperatingSystemFamily.WindowsServer2016 && info.OsFamily.IsWindowsServer();
		}

		/// <summary>
		/// Produces a list such as '&lt;', '|' in the order of invalidCharacterList, dropping the
		/// leading ", " that the first entry adds; an empty builder means no invalid characters
		/// were found.
		/// </summary>
		private static StringBuilder CollectInvalidCharacters(string path, IEnumerable<char> invalidCharacterList)
		{
			var invalidPathCharsBuilder = new StringBuilder();
			var invalidPathCharacters =
				invalidCharacterList.Select(character => Convert.ToString(character, CultureInfo.InvariantCulture))
					.Where(path.Contains);

			foreach (var character in invalidPathCharacters)
			{
				invalidPathCharsBuilder.AppendFormat(CultureInfo.InvariantCulture, ", '{0}'", character);
			}

			var invalidPathCharsString = invalidPathCharsBuilder.Length > 0
				? invalidPathCharsBuilder.Remove(0, 2)
				: invalidPathCharsBuilder;
			return invalidPathCharsString;
		}
		
		/// <summary>
		/// Example: D:\Repo\ is trimmed to D:\Repo and escaped to D:\\Repo, then matched by Name
		/// against Win32_Directory; the directory exists when the query returns any object.
		/// </summary>
		private static bool DirectoryExists(string volumePath, IWmiWrapper wmiWrapper)
		{
			var pathWithoutSlash = volumePath.TrimEnd(Path.DirectorySeparatorChar);
			pathWithoutSlash = pathWithoutSlash.Replace(DirectorySeparatorString, DirectorySeparatorWmiQueryString);
			pathWithoutSlash = pathWithoutSlash.Replace("'", "\\'");
			var checkIfDirectoryExistsQuery = string.Format(CultureInfo.InvariantCulture, CheckIfDirectoryExistsQuery, pathWithoutSlash);
			var managementObject = wmiWrapper.ExecuteQuery(checkIfDirectoryExistsQuery).FirstOrDefault();

			return managementObject != null;
		}
		#endregion
	}
}
