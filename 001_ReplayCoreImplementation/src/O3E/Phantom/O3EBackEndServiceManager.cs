/*
 * Manages the O3E back end on a local Windows machine, a remote Windows machine over WMI and the
 * registry, or a remote Linux machine over SSH. The constructor chosen fixes a single credentials
 * object, and every public operation branches on its type: any WindowsCredentials, including the
 * remote subclass, takes the Windows path, and anything else takes the Linux path. Setting changes
 * go to the ocafsd service's Environment registry key on Windows, or to an exported variable in
 * /etc/oca.cfg on Linux. Start, stop and restart act on the services and then poll a fresh status
 * snapshot until the target state appears or a timeout elapses.
 */
namespace Replay.Core.Implementation.O3E.Phantom
{
	using System;
	using System.Globalization;
	using System.Linq;
	using System.Threading;

	using Microsoft.Win32;

	using Replay.Common.Contracts.WmiApi;
	using Replay.Common.Contracts.WmiApi.Services;
	using Replay.Common.Implementation.Utilities;
	using Replay.Common.O3E.Implementation.Internal;
	using Replay.Common.O3E.Phantom.Contracts;
	using Replay.Common.O3E.Phantom.Implementation.Internal;
	using Replay.Common.SSHClient;
	using Replay.Core.Implementation.O3E.Phantom.O3EServiceDeployment;

	/// <summary>
	/// Encapsulates O3E Back End service management operations.
	/// </summary>
	public class O3EBackEndServiceManager : IO3EBackEndServiceManager
	{
		#region Constructors

		/// <summary>
		/// Initializes a new instance of the <see cref="O3EBackEndServiceManager"/> class.
		/// </summary>
		/// <param name="wmiWrapperFactory">The WMI wrapper factory.</param>
		/// <param name="privilegesChecker">Windows privileges checker.</param>
		public O3EBackEndServiceManager(IWmiWrapperFactory wmiWrapperFactory, IWindowsPrivilegesChecker privilegesChecker)
		{
			this._wmiWrapperFactory = wmiWrapperFactory;
			this._privilegesChecker = privilegesChecker;

			// Empty marker type that selects the local Windows path; because it is not a
			// RemoteWindowsCredentials, CreateWmiWrapper and CreateRegistryService fall back to
			// their parameterless local forms.
			this._credentials = new WindowsCredentials();
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="O3EBackEndServiceManager"/> class.
		/// </summary>
		/// <param name="machine">The machine.</param>
		/// <param name="user">The user.</param>
		/// <param name="domain">The domain.</param>
		/// <param name="password">The password.</param>
		/// <param name="wmiWrapperFactory">The WMI wrapper factory.</param>
		/// <param name="privilegesChecker">Windows privileges checker.</param>
		public O3EBackEndServiceManager(string machine, string user, string domain, string password, IWmiWrapperFactory wmiWrapperFactory, IWindowsPrivilegesChecker privilegesChecker)
		{
			this._wmiWrapperFactory = wmiWrapperFactory;
			this._privilegesChecker = privilegesChecker;

			// RemoteWindowsCredentials derives from WindowsCredentials, so every "is
			// WindowsCredentials" test still routes this instance to the Windows methods, which
			// then read the machine, user and password to reach the remote host.
			this._credentials = new RemoteWindowsCredentials
			{
				Machine = machine,
				Domain = domain,
				Password = password,
				User = user,
			};
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="O3EBackEndServiceManager"/> class.
		/// </summary>
		/// <param name="machine">Linux machine name.</param>
		/// <param name="user">A username.</param>
		/// <param name="password">User's password.</param>
		/// <param name="port">A port.</param>
		public O3EBackEndServiceManager(string machine, string user, string password, uint port)
		{
			// Only the credentials are set here; the WMI factory and privileges checker stay null,
			// and none of the Linux branches read them.
			this._credentials = new RemoteLinuxCredentials
			{
				Machine = machine,
				Password = password,
				Port = port,
				User = user
			};
		}

		#endregion

		#region Constants

		/// <summary>
		/// Interval between O3E service is checked for specified state.
		/// </summary>
		private const int WaitIntervalMiliseconds = 500;

		#endregion

		#region Fields

		private readonly IWmiWrapperFactory _wmiWrapperFactory;
		private readonly IWindowsPrivilegesChecker _privilegesChecker;
		/// <summary>
		/// Set once per constructor and never replaced; its runtime type is the only switch between
		/// Windows and Linux behaviour in this class.
		/// </summary>
		private readonly Credentials _credentials;

		#endregion

		#region Properties

		/// <summary>
		/// Gets the status of O3E back-end services.
		/// </summary>
		/// <exception cref="InvalidOperationException">Occurs when O3E services in inconsistent state.</exception>
		public O3EServiceStatusInfo ServiceStatusInfo
		{
			get
			{
				// Not cached: each read queries the services again, over WMI or over a new SSH
				// session.
				return this.GetServiceStatusInfoInternal();
			}
		}

		#endregion

		#region Public Methods

		/// <summary>
		/// Sets the value which limits the number of image files that may be open at any one time.
		/// </summary>
		/// <param name="value">The value.</param>
		/// <exception cref="NotSupportedException">Occurs in case when operating system is not supported.</exception>
		public void SetMaxOpenImagesValue(uint value)
		{
			// Values are written as invariant-culture decimal strings, so 64 becomes "64". Only
			// the stored setting changes; no service is restarted here.
			this.SetSetting("PLATFORM_MAX_RDA_OPEN_IMAGES", value.ToString(CultureInfo.InvariantCulture));
		}

		/// <summary>
		/// Sets the value which limits the number of RDA clients that can be connected simultaneously.
		/// </summary>
		/// <param name="value">The value.</param>
		public void SetMaxClientsValue(uint value)
		{
			this.SetSetting("PLATFORM_MAX_RDA_CLIENTS", value.ToString(CultureInfo.InvariantCulture));
		}

		/// <summary>
		/// Sets the value which limits the number of RDA connections that can be connected simultaneously.
		/// </summary>
		/// <param name="value">The value.</param>
		public void SetMaxConnectionsValue(uint value)
		{
			this.SetSetting("PLATFORM_MAX_CONNECTIONS", value.ToString(CultureInfo.InvariantCulture));
		}

		/// <summary>
		/// Sets the value which defines the default maximum number of replication connections per HJVM.
		/// </summary>
		/// <param name="value">The value.</param>
		public void SetMaxReplicationConnectionsValue(uint value)
		{
			this.SetSetting("REPL_CLNT_MAX_CONNS", value.ToString(CultureInfo.InvariantCulture));
		}

		/// <summary>
		/// Sets the value which limits the number of input/output threads defined in installation.
		/// </summary>
		/// <param name="value">The value.</param>
		public void SetMaxInputOutputThreads(uint value)
		{
			this.SetSetting("O3E_IO_THREAD_COUNT", value.ToString(CultureInfo.InvariantCulture));
		}

		/// <summary>
		/// Restarts O3E back end service.
		/// </summary>
		public void RestartServices()
		{
			this.RestartRdsServiceInternal();
		}

		/// <summary>
		/// Stops O3E back end service.
		/// </summary>
		public void StopServices()
		{
			this.StopRdsServiceInternal();
		}

		/// <summary>
		/// Starts O3E back end service.
		/// </summary>
		public void StartServices()
		{
			this.StartRdsServiceInternal();
		}

		/// <summary>
		/// Verifies that user have administrative privileges
		/// </summary>
		/// <param name="userName">The user name.</param>
		/// <param name="password">The password.</param>
		/// <returns>True if user does have admin privileges</returns>
		public bool CheckAdministratorPrivileges(string userName, string password)
		{
			return this.CheckAdministrativePrivileges(userName, password);
		}

		#endregion

		#region Private Methods

		private bool CheckAdministrativePrivileges(string userName, string password)
		{
			// On Linux the supplied userName and password are ignored, and the sudo check runs as
			// the SSH user given to the constructor.
			return this._credentials is WindowsCredentials
					   ? this.ValidateUserAdministrativePrivilegesWindows(userName, password)
					   : this.ValidateUserAdministrativePrivilegesLinux();
		}

		private bool ValidateUserAdministrativePrivilegesLinux()
		{
			// Opens a short-lived SSH session with sudo escalation and disposes it after this
			// single query.
			using (IRemoteLinuxMachine linuxMachine = CreateRemoteLinuxMachine(this._credentials as RemoteLinuxCredentials))
			{
				return linuxMachine.CheckIfUserHasSudoPrivileges();
			}
		}

		private bool ValidateUserAdministrativePrivilegesWindows(string userName, string password)
		{
			try
			{
				// Remote Windows checks the given user against the stored machine; local Windows
				// passes a null machine name to the checker.
				if (this._credentials is RemoteWindowsCredentials remoteWindowsCredentials)
				{
					return this._privilegesChecker.IsUserAdmin(remoteWindowsCredentials.Machine, userName, password);
				}

				return this._privilegesChecker.IsUserAdmin(null, userName, password);
			}
			catch (WmiException unauthorizedAccessEx) when (unauthorizedAccessEx.GetBaseException() is UnauthorizedAccessException)
			{
				// Access denied during the query, meaning a WmiException whose innermost cause is
				// UnauthorizedAccessException, is reported as "not an admin". Any other failure
				// propagates to the caller.
				return false;
			}
		}
		private O3EServiceStatusInfo GetServiceStatusInfoInternal()
		{
			// This method and the four below all branch on the same type test, so a remote Windows
			// instance always behaves like a local one apart from connection data.
			return this._credentials is WindowsCredentials
					   ? GetServiceStatusInfoWindows()
					   : GetServiceStatusInfoLinux();
		}

		private void StopRdsServiceInternal()
		{
			if (this._credentials is WindowsCredentials)
			{
				this.StopRdsServiceWindows();
			}
			else
			{
				this.StopRdsServiceLinux();
			}
		}

		private void StartRdsServiceInternal()
		{
			if (this._credentials is WindowsCredentials)
			{
				this.StartRdsServiceWindows();
			}
			else
			{
				this.StartRdsServiceLinux();
			}
		}

		private void RestartRdsServiceInternal()
		{
			if (this._credentials is WindowsCredentials)
			{
				this.RestartRdsServiceWindows();
			}
			else
			{
				this.RestartRdsServiceLinux();
			}
		}

		private void SetSetting(string settingName, string settingValue)
		{
			if (this._credentials is WindowsCredentials)
			{
				this.SetSettingWindows(settingName, settingValue);
			}
			else
			{
				this.SetSettingLinux(settingName, settingValue);
			}
		}

		private void SetSettingLinux(string settingName, string settingValue)
		{
			using (IRemoteLinuxMachine linuxMachine = CreateRemoteLinuxMachine(this._credentials as RemoteLinuxCredentials))
			{
				// Writes the setting as an exported variable in /etc/oca.cfg on the remote host;
				// the SSH session closes when the using block ends.
				linuxMachine.SetExportVariableInFile("/etc/oca.cfg", settingName, settingValue, false);
			}
		}

		private void SetSettingWindows(string settingName, string settingValue)
		{
			using (IO3ERegistryService registry = CreateRegistryService())
			{
				// Matches an existing value name with an ordinal, case-insensitive comparison, so
				// an entry named "o3e_io_thread_count" counts as a match for
				// "O3E_IO_THREAD_COUNT".
				var isSettingOverriddenInRegistry =
					registry.EnumValues("SYSTEM\\CurrentControlSet\\services\\Ocafsd\\Parameters\\Environment")
						.Any(x => string.Compare(settingName, x.Item1, StringComparison.OrdinalIgnoreCase) == 0);

				// An existing value is overwritten in place; otherwise a new string (REG_SZ) value
				// is created under the same key.
				if (isSettingOverriddenInRegistry)
				{
					registry.SetValue(
						"SYSTEM\\CurrentControlSet\\services\\Ocafsd\\Parameters\\Environment",
						settingName,
						settingValue);
				}
				else
				{
					registry.CreateValue(
						"SYSTEM\\CurrentControlSet\\services\\Ocafsd\\Parameters\\Environment",
						settingName,
						settingValue,
						RegistryValueKind.String);
				}
			}
		}

		private void RestartRdsServiceLinux()
		{
			using (IRemoteLinuxMachine linuxMachine = CreateRemoteLinuxMachine(this._credentials as RemoteLinuxCredentials))
			{
				try
				{
					// A timeout from the restart call is not treated as a failure on its own:
					// ocards is queried once, and only a non-running service raises
					// InvalidOperationException.
					linuxMachine.ServiceManager.RestartService("ocards", waitForServiceWorkingSpace: false);
				}
				catch (TimeoutException)
				{
					bool isOcardsRunning = linuxMachine.ServiceManager.CheckIfServiceRunning("ocards", waitForServiceWorkingSpace: false);
					if (!isOcardsRunning)
					{
						throw new InvalidOperationException(O3ELocalization.ServiceRestartFailed);
					}
				}
			}

			// Runs after the SSH session is disposed, and each poll opens its own session. The
			// null name makes the wait check the sc_server, ocaconfigsvc and ocafsd entries, which
			// all mirror the single ocards state.
			this.WaitForServiceChangedState(null, State.Running);
		}

		private void StartRdsServiceLinux()
		{
			using (IRemoteLinuxMachine linuxMachine = CreateRemoteLinuxMachine(this._credentials as RemoteLinuxCredentials))
			{
				try
				{
					// As with restart, a timeout here is tolerated whenever ocards turns out to be
					// running afterwards.
					linuxMachine.ServiceManager.StartService("ocards", waitForServiceWorkingSpace: false);
				}
				catch (TimeoutException)
				{
					bool isOcardsRunning = linuxMachine.ServiceManager.CheckIfServiceRunning("ocards", waitForServiceWorkingSpace: false);
					if (!isOcardsRunning)
					{
						throw new InvalidOperationException(O3ELocalization.ServiceStartFailed);
					}
				}
			}

			this.WaitForServiceChangedState(null, State.Running);
		}

		private void StopRdsServiceLinux()
		{
			using (IRemoteLinuxMachine linuxMachine = CreateRemoteLinuxMachine(this._credentials as RemoteLinuxCredentials))
			{
				try
				{
					// For stop the check is inverted: a timeout is tolerated if ocards is no
					// longer running, and an error is raised only when it still runs.
					linuxMachine.ServiceManager.StopService("ocards", waitForServiceWorkingSpace: false);
				}
				catch (TimeoutException)
				{
					bool isOcardsRunning = linuxMachine.ServiceManager.CheckIfServiceRunning("ocards", waitForServiceWorkingSpace: false);
					if (isOcardsRunning)
					{
						throw new InvalidOperationException(O3ELocalization.ServiceStopFailed);
					}
				}
			}

			this.WaitForServiceChangedState(null, State.Stopped);
		}

		private void ExecuteWindowsServiceOperation(
			IWmiWrapper wrapper,
			Action<string, bool> serviceOperation,
			bool withRetries,
			State expectedStatus,
			params string[] serviceNames)
		{
			// Services are handled strictly in the given order, and each service's operation and
			// wait finish before the next service is touched. The order of serviceNames is
			// therefore the order in which the states change.
			var serviceNotInStatusCondition = GetServiceNotInStatusCondition(expectedStatus);

			foreach (string serviceName in serviceNames)
			{
				// Services not installed on the host are skipped without any wait, which is how an
				// absent ocauisvc is tolerated.
				if (!wrapper.IsServiceExist(serviceName))
				{
					continue;
				}

				// A service already in the expected state is not sent the operation; the wait
				// below still runs and returns on its first check. The status read can throw
				// InvalidOperationException if a required service is missing.
				if (serviceNotInStatusCondition == null || serviceNotInStatusCondition(serviceName))
				{
					serviceOperation(serviceName, withRetries);
				}

				this.WaitForServiceChangedState(serviceName, expectedStatus);
			}
		}

		private Func<string, bool> GetServiceNotInStatusCondition(State serviceStatus)
		{
			// The predicate reads a whole new status snapshot on each call, so it sees the state
			// at the moment each service is reached, not at the moment the predicate was built.
			Func<string, bool> result = serviceName =>
				{
					O3EServiceStatusInfo status = this.GetServiceStatusInfoInternal();
					return status.ServiceStatuses[serviceName] != serviceStatus;
				};
			return result;
		}

		private void RestartRdsServiceWindows()
		{
			// Restart is a full stop of all services in stop order, followed by a full start in
			// the reverse order, with every step awaited.
			this.StopRdsServiceWindows();
			this.StartRdsServiceWindows();
		}

		private void StartRdsServiceWindows()
		{
			IWmiWrapper wrapper = this.CreateWmiWrapper();
			// Start order is ocauisvc, sc_server, ocaconfigsvc, ocafsd, the reverse of
			// StopRdsServiceWindows, so ocafsd comes up last and goes down first.
			this.ExecuteWindowsServiceOperation(
				wrapper,
				wrapper.StartService,
				false,
				State.Running,
				"ocauisvc",
				"sc_server",
				"ocaconfigsvc",
				"ocafsd");
		}

		private void StopRdsServiceWindows()
		{
			IWmiWrapper wrapper = this.CreateWmiWrapper();
			this.ExecuteWindowsServiceOperation(
				wrapper,
				wrapper.StopService,
				false,
				State.Stopped,
				"ocafsd",
				"ocaconfigsvc",
				"sc_server",
				"ocauisvc");
		}

		private void WaitForServiceChangedState(string serviceName, State serviceStatus)
		{
			ushort timeoutInMinutes = O3EConstants.WaitServiceToStartTimeoutMinutes;

			// The status is read before the clock starts, so a service already in the target state
			// returns without sleeping.
			O3EServiceStatusInfo statusInfo = this.GetServiceStatusInfoInternal();
			DateTime waitServiceStart = DateTime.UtcNow;

			while (true)
			{
				// A null or empty name stands for the back end as a whole: only sc_server,
				// ocaconfigsvc and ocafsd must match, so the state of ocauisvc never blocks this
				// wait.
				if (string.IsNullOrEmpty(serviceName))
				{
					if (statusInfo.ServiceStatuses["sc_server"] == serviceStatus &&
						statusInfo.ServiceStatuses["ocaconfigsvc"] == serviceStatus &&
						statusInfo.ServiceStatuses["ocafsd"] == serviceStatus)
					{
						break;
					}
				}
				else if (statusInfo.ServiceStatuses[serviceName] == serviceStatus)
				{
					break;
				}

				DateTime now = DateTime.UtcNow;
				// The loop polls every 500 ms. With a two-minute limit, for example, that is about
				// 240 polls before a TimeoutException whose message carries the expected state.
				if (now - waitServiceStart > TimeSpan.FromMinutes(timeoutInMinutes))
				{
					throw new TimeoutException(
						string.Format(
							CultureInfo.InvariantCulture,
							O3ELocalization.FailedToWaitRepositoryState,
							serviceStatus));
				}

				Thread.Sleep(WaitIntervalMiliseconds);

				// Each poll builds a fresh status object, which means a new SSH session on Linux
				// or a new WMI wrapper on Windows.
				statusInfo = this.GetServiceStatusInfoInternal();
			}
		}

		private O3EServiceStatusInfo GetServiceStatusInfoLinux()
		{
			// Linux runs the back end as the single ocards service, so all four Windows service
			// names are filled with that one state, and lookups by any of those names work on
			// Linux too.
			O3EServiceStatusInfo info = new O3EServiceStatusInfo();
			using (IRemoteLinuxMachine linuxMachine = CreateRemoteLinuxMachine(this._credentials as RemoteLinuxCredentials))
			{
				try
				{
					bool isOcardsRunning = linuxMachine.ServiceManager.CheckIfServiceRunning("ocards", waitForServiceWorkingSpace: false);
					if (isOcardsRunning)
					{
						info.ServiceStatuses.Add("ocafsd", State.Running);
						info.ServiceStatuses.Add("ocaconfigsvc", State.Running);
						info.ServiceStatuses.Add("sc_server", State.Running);
						info.ServiceStatuses.Add("ocauisvc", State.Running);
					}
					else
					{
						info.ServiceStatuses.Add("ocafsd", State.Stopped);
						info.ServiceStatuses.Add("ocaconfigsvc", State.Stopped);
						info.ServiceStatuses.Add("sc_server", State.Stopped);
						info.ServiceStatuses.Add("ocauisvc", State.Stopped);
					}
				}
				catch (TimeoutException)
				{
					// A status timeout surfaces as InvalidOperationException, the same exception
					// type the Windows path throws for missing services.
					throw new InvalidOperationException(O3ELocalization.ServiceStatusFailed);
				}
			}

			return info;
		}

		private O3EServiceStatusInfo GetServiceStatusInfoWindows()
		{
			// A new wrapper is created on every call. Each lookup below tests existence first, so
			// a missing service yields State.Undefined instead of a failed query.
			IWmiWrapper wrapper = this.CreateWmiWrapper();

			State configServiceState = GetServiceStatusInfoWindowsSafe(wrapper, "ocaconfigsvc");
			State fsdServiceState = GetServiceStatusInfoWindowsSafe(wrapper, "ocafsd");
			State scServiceState = GetServiceStatusInfoWindowsSafe(wrapper, "sc_server");
			State ocaUiServiceState = GetServiceStatusInfoWindowsSafe(wrapper, "ocauisvc");

			// ocafsd, ocaconfigsvc and sc_server are required, and the absence of any of them
			// throws. ocauisvc may be Undefined and is still stored in the result.
			if (configServiceState == State.Undefined || fsdServiceState == State.Undefined || scServiceState == State.Undefined)
			{
				throw new InvalidOperationException(O3ELocalization.ServiceAbsentError);
			}

			O3EServiceStatusInfo info = new O3EServiceStatusInfo();
			info.ServiceStatuses["ocafsd"] = fsdServiceState;
			info.ServiceStatuses["ocaconfigsvc"] = configServiceState;
			info.ServiceStatuses["sc_server"] = scServiceState;
			info.ServiceStatuses["ocauisvc"] = ocaUiServiceState;

			return info;
		}

		private static State GetServiceStatusInfoWindowsSafe(IWmiWrapper wrapper, string serviceName)
		{
			ServiceInfo serviceInfo = null;

			if (wrapper.IsServiceExist(serviceName))
			{
				serviceInfo = wrapper.GetServiceInfo(serviceName);
			}

			// Undefined covers both a service that does not exist and a lookup that returned null.
			return serviceInfo == null ? State.Undefined : serviceInfo.State;
		}

		private static IRemoteLinuxMachine CreateRemoteLinuxMachine(RemoteLinuxCredentials credentials)
		{
			// Each call builds a new machine from the stored host, port, user and password, with a
			// timeout value of 120 and escalation through sudo. Callers own the result and dispose
			// it through using.
			SshSessionParameters parameters = new SshSessionParameters
			{
				Host = credentials.Machine,
				Password = credentials.Password,
				Port = credentials.Port,
				UserName = credentials.User,
				Timeout = 120u
			};

			RemoteLinuxMachine machine = new RemoteLinuxMachine(parameters, SshChannelType.Escalate, ElevationRequestStrategy.Sudo);

			return machine;
		}
		
		private IWmiWrapper CreateWmiWrapper()
		{
			// Remote Windows credentials select the authenticated factory overload; plain local
			// WindowsCredentials get the parameterless local wrapper.
			var windowsCredentials = this._credentials as RemoteWindowsCredentials;
			var wrapper = windowsCredentials != null
				? this._wmiWrapperFactory.Create(
					windowsCredentials.Machine,
					windowsCredentials.User,
					windowsCredentials.Password,
					true)
				: this._wmiWrapperFactory.Create();

			return wrapper;
		}

		private IO3ERegistryService CreateRegistryService()
		{
			// Unlike the WMI wrapper, the remote registry service also receives the domain along
			// with the machine, user and password.
			var windowsCredentials = this._credentials as RemoteWindowsCredentials;
			var registry = windowsCredentials != null
				? new O3ERegistryService(
					windowsCredentials.Machine,
					windowsCredentials.Domain,
					windowsCredentials.User,
					windowsCredentials.Password)
				: new O3ERegistryService();

			return registry;
		}

		#endregion

		#region Nested type: Credentials

		/// <summary>
		/// Base for the credential types; it has no members, and the class tells them apart only by
		/// type tests.
		/// </summary>
		private abstract class Credentials
		{
		}

		#endregion

		#region Nested type: RemoteLinuxCredentials

		/// <summary>
		/// Connection data for the SSH session that CreateRemoteLinuxMachine opens for every Linux
		/// operation.
		/// </summary>
		private class RemoteLinuxCredentials : Credentials
		{
			#region Properties

			public string Machine { get; set; }

			public string User { get; set; }

			public string Password { get; set; }

			public uint Port { get; set; }

			#endregion
		}

		#endregion

		#region Nested type: RemoteWindowsCredentials

		/// <summary>
		/// Deriving from WindowsCredentials rather than Credentials lets the "is
		/// WindowsCredentials" tests send remote instances down the Windows path, while the "as
		/// RemoteWindowsCredentials" casts pick up their connection data.
		/// </summary>
		private class RemoteWindowsCredentials : WindowsCredentials
		{
			#region Properties

			public string Machine { get; set; }

			public string User { get; set; }

			public string Password { get; set; }

			public string Domain { get; set; }

			#endregion
		}

		#endregion

		#region Nested type: WindowsCredentials

		/// <summary>
		/// Instantiated directly for the local machine, so unlike Credentials it is not abstract.
		/// </summary>
		private class WindowsCredentials : Credentials
		{
		}

		#endregion
	}
}
