namespace Replay.Core.Implementation.O3E.Phantom
{
	using System;

	using Replay.Common.Contracts.WmiApi;
	using Replay.Common.Implementation.Utilities;
	using Replay.Common.O3E.Phantom.Contracts;
	using Replay.Core.Implementation.O3E.Phantom.O3EServiceDeployment;

	/// <summary>
	/// Providers instances of <see cref="IO3EBackEndServiceManager"/> for Windows/Linux machines.
	/// </summary>
	public class O3EBackEndSettingsServiceFactory : IO3EBackEndSettingsServiceFactory
	{
		#region Constructors

		/// <summary>
		/// Initializes a new instance of the <see cref="O3EBackEndSettingsServiceFactory"/> class.
		/// </summary>
		/// <param name="wmiWrapperFactory">WMI wrapper factory.</param>
		/// <param name="privilegesChecker">Windows privileges checker.</param>
		public O3EBackEndSettingsServiceFactory(IWmiWrapperFactory wmiWrapperFactory, IWindowsPrivilegesChecker privilegesChecker)
		{
			this._wmiWrapperFactory = wmiWrapperFactory;
			this._privilegesChecker = privilegesChecker;
		}

		#endregion

		#region Fields

		private readonly IWmiWrapperFactory _wmiWrapperFactory;
		private readonly IWindowsPrivilegesChecker _privilegesChecker;

		#endregion

		#region Public Methods

		/// <summary>
		/// Creates an instance of <see cref="IO3EBackEndServiceManager"/>.
		/// </summary>
		/// <param name="serverConfiguration">The server configuration.</param>
		/// <param name="isLocalHost">True means that operations should be executed at localhost.</param>
		/// <returns>An instance of <see cref="IO3EBackEndServiceManager"/>.</returns>
		/// <exception cref="InvalidOperationException">Occurs in case when operation system is unknown.</exception>
		public IO3EBackEndServiceManager Create(O3EServerConfiguration serverConfiguration, bool isLocalHost)
		{
			IO3EBackEndServiceManager serviceManager;

			// Only Windows honours isLocalHost. Linux always goes through SSH using HostName and
			// OSPort, even for the local machine.
			if (serverConfiguration.OperationSystem == OSType.Windows)
			{
				string domain;
				string user;
				// The Windows admin login is split into domain and user, while Linux passes
				// AdminUserName unchanged. For a local target the parsed values go unused.
				NetworkHelper.ParseLoginStatic(serverConfiguration.AdminUserName, out domain, out user);

				serviceManager = isLocalHost
									? this.Create()
									: this.Create(
										serverConfiguration.HostName,
										user,
										domain,
										serverConfiguration.AdminPassword);
			}
			else if (serverConfiguration.OperationSystem == OSType.Linux)
			{
				serviceManager = Create(
					serverConfiguration.HostName,
					serverConfiguration.AdminUserName,
					serverConfiguration.AdminPassword,
					serverConfiguration.OSPort);
			}
			else
			{
				// Any other operating system value is rejected here instead of producing a
				// manager.
				throw new InvalidOperationException(O3ELocalization.OperatingSystemUnknown);
			}

			return serviceManager;
		}

		#endregion

		#region Private Methods

		/// <summary>
		/// Creates an instance of <see cref="IO3EBackEndServiceManager"/> which wraps local O3E service.
		/// </summary>
		/// <returns>An instance of <see cref="IO3EBackEndServiceManager"/>.</returns>
		private IO3EBackEndServiceManager Create()
		{
			// The local manager stores no credentials. Its WMI and registry access use the
			// parameterless overloads.
			return new O3EBackEndServiceManager(this._wmiWrapperFactory, this._privilegesChecker);
		}

		/// <summary>
		/// Creates an instance of <see cref="IO3EBackEndServiceManager"/> which wraps remote O3E (Windows) service.
		/// </summary>
		/// <param name="machine">A machine to connect.</param>
		/// <param name="user">A user.</param>
		/// <param name="domain">A domain.</param>
		/// <param name="password">A password.</param>
		/// <returns>An instance of <see cref="IO3EBackEndServiceManager"/>.</returns>
		private IO3EBackEndServiceManager Create(string machine, string user, string domain, string password)
		{
			return new O3EBackEndServiceManager(
				machine,
				user,
				domain,
				password,
				this._wmiWrapperFactory,
				this._privilegesChecker);
		}

		/// <summary>
		/// Creates an instance of <see cref="IO3EBackEndServiceManager"/> which wraps remote O3E (Linux) service.
		/// </summary>
		/// <param name="machine">A machine to connect.</param>
		/// <param name="user">A user.</param>
		/// <param name="password">A password.</param>
		/// <param name="port">A port.</param>
		/// <returns>An instance of <see cref="IO3EBackEndServiceManager"/>.</returns>
		private static IO3EBackEndServiceManager Create(string machine, string user, string password, uint port)
		{
			// The Linux manager gets no WMI factory or privileges checker and works only through
			// SSH.
			return new O3EBackEndServiceManager(machine, user, password, port);
		}

		#endregion
	}
}
