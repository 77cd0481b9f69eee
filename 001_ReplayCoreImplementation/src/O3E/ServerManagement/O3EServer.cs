/*
 * Wraps one O3E storage server described by an O3EServerConfiguration: it keeps that configuration
 * saved through the configuration service under the server id, opens and closes an O3E session,
 * and tracks the server state and version. Each configuration assignment, version change or
 * fallback to default credentials goes through UpdateConfiguration, which saves the setting,
 * raises ServerConfigurationChanged and restores the previous setting if a handler throws.
 * SummaryInfo shows space figures only while a session is open, so InitializeSession has to run
 * first, and each real state change raises ServerStateChanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Replay.Core.Contracts.O3E;
using Replay.Core.Contracts.O3E.ServerManagement;
using Replay.Common.O3E.Contracts;
using Replay.Common.O3E.Contracts.Storage;
using Replay.Common.O3E.Implementation;
using Replay.Logging;
using Replay.ServiceHost.Contracts.Configuration;
using Replay.Core.Contracts.Repositories;
using Replay.ServiceHost.Implementation.Configuration;

using O3EStorageGroupInfo = Replay.Common.O3E.Contracts.Storage.O3EStorageGroupInfo;

namespace Replay.Core.Implementation.O3E.ServerManagement
{
	using Data = Replay.Common.O3E.Contracts.O3EFileSystem.Data;

	public class O3EServer : IO3EServer
	{
		private readonly IConfigurationService _configurationService;
		private readonly IRepositoriesProvider _repositoriesProvider;
		private readonly IO3ESessionFactory _sessionFactory;
		private readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();
		private O3EServerConfiguration _configuration;
		private ServerState _serverState;
		private O3EServerVersionInfo _versionInfo;

		public O3EServer(IConfigurationService configurationService, O3EServerConfiguration configuration, IRepositoriesProvider repositoriesProvider, IO3ESessionFactory sessionFactory)
		{
			// The configuration service is assigned before Configuration because the Configuration
			// setter saves through it at once; no handlers can be attached yet, so the constructor
			// raises no events.
			_configurationService = configurationService;
			_repositoriesProvider = repositoriesProvider;
			_sessionFactory = sessionFactory;
			Configuration = configuration;
			// The initial state is read from the library without opening a session; Session stays
			// null until InitializeSession runs.
			ServerState = O3ELibrary.GetInstance().GetServerStatus(Configuration.O3ECredentials).ServerState;
		}

		public event EventHandler<O3EServerStatusChangedEventArgs> ServerStateChanged;

		public event EventHandler<O3EServerConfigurationChangedEventArgs> ServerConfigurationChanged;

		#region IO3EServer Members

		public O3EServerConfiguration Configuration
		{
			get
			{
				return _configuration;
			}
			set
			{
				_configuration = value;
				UpdateConfiguration();
			}
		}

		public bool IsFullyConfigured
		{
			get
			{
				// All three strings must be non-empty and the operating system known, e.g. a host
				// name with an empty admin password gives false.
				return !string.IsNullOrEmpty(Configuration.HostName) &&
					!string.IsNullOrEmpty(Configuration.AdminPassword) &&
					!string.IsNullOrEmpty(Configuration.AdminUserName) && Configuration.OperationSystem != OperationSystem.Unknown;
			}
		}

		public O3EServerSummaryInfo SummaryInfo
		{
			get
			{
				var repositoriesInfo = _repositoriesProvider.O3ERepositories.Where(x => x.Value.Configuration.ServerId == Configuration.ServerId)
					.Select(x => x.Value).ToList();
				// Repositories sharing a RepositoryPath are reduced to the first one, so the
				// storage groups of one location are counted once.
				var storageGroupInfo =
					repositoriesInfo.GroupBy(x => x.RepositoryPath)
						.Select(x => x.FirstOrDefault())
						.Where(x => x != null)
						.SelectMany(x => x.StorageGroupsInfoOrDefaults).ToList();
				Data.ServerStats stats = new Data.ServerStats();
				// Stats stay zero when no session is open or the O3E call throws; the error is
				// only traced.
				try { stats = Session?.ServerStats ?? stats; } catch (O3EException ex) { _logger.TraceException(ex, "Getting O3E sever stats failed"); }

				// TotalSize is available plus used space, e.g. 300 available and 700 used gives
				// 1000.
				return new O3EServerSummaryInfo
				{
					Host = Configuration.HostName,
					ServerId = Configuration.ServerId,
					ServerState = ServerState,
					RepositoriesInfo = new O3ERepositoryInfoCollection(repositoriesInfo.Select(x => x.RepositoryInfoLight)),
					O3EStorageGroupDisplayInfoCollection = new O3ERepositoryStorageGroupInfoCollection(storageGroupInfo).ToDisplayInfo(),
					TotalSize = stats.PhysicalAvailable + stats.PhysicalUsed,
					UsedSpace = stats.PhysicalUsed,
					FreeSpace = stats.PhysicalAvailable,
					UserName = _configuration.O3EUserName
				};
			}
		}

		public IEnumerable<IO3ERepository> HostedRepositories
		{
			// The filter runs again on each enumeration, so it reflects the provider's contents at
			// that time.
			get { return _repositoriesProvider.O3ERepositories.Values.Where(x => x.Configuration.ServerId == Configuration.ServerId); }
		}

		public IO3ESession Session { get; private set; }

		public ServerState ServerState
		{
			get
			{
				return _serverState;
			}
			private set
			{
				// The event fires only when the value really changes and a handler is attached;
				// otherwise the value is just stored.
				if (_serverState != value)
				{
					if (ServerStateChanged != null)
					{
						var oldStatus = _serverState;
						_serverState = value;
						ServerStateChanged(this, new O3EServerStatusChangedEventArgs
																	{
																		NewState = _serverState,
																		ServerId = Configuration.ServerId,
																		OldState = oldStatus
																	});
						return;
					}
				}

				_serverState = value;
			}
		}

		public O3EServerVersionInfo VersionInfo
		{
			get
			{
				return _versionInfo;
			}
			private set
			{
				_versionInfo = value;
				// Only a non-null version that differs from the stored one is written back, so a
				// repeated session start with the same version saves nothing.
				if (_versionInfo != null && _versionInfo.Version != null && _versionInfo.Version != Configuration.ServerVersion)
				{
					Configuration.ServerVersion = _versionInfo.Version;
					UpdateConfiguration();
				}
			}
		}

		public void UpdateConfiguration()
		{
			var newConfiguration = _configuration;
			// The old value is read from storage, not from _configuration, because a setter may
			// already have replaced the field.
			var oldConfiguration = _configurationService.ReadSingleSetting<O3EServerConfiguration>(Configuration.ServerId.ToString());
			_configurationService.WriteSingleSetting(Configuration.ServerId.ToString(), newConfiguration);
			try
			{
				OnConfigurationChanged(_configuration, oldConfiguration);
			}
			catch (Exception)
			{
				// If a ServerConfigurationChanged handler throws, both the stored setting and the
				// field return to the old value and the exception propagates.
				_configurationService.WriteSingleSetting(Configuration.ServerId.ToString(), oldConfiguration);
				_configuration = oldConfiguration;
				throw;
			}
		}

		public bool ValidateAndFixSessionIfNeeded()
		{
			// A lost session is opened again; the server can be used when a session is open.
			if (Session == null)
			{
				try
				{
					InitializeSession();
				}
				catch (O3EException exception)
				{
					// Only O3EException is caught here; other exceptions reach the caller.
					_logger.Warn("Server '{0}' is not accessible: {1}", Configuration.HostName, exception.Message);
				}
			}
			return Session != null;
		}

		public void InitializeSession()
		{
			// Calling it again while a session is open does nothing.
			if (Session != null)
			{
				return;
			}
			try
			{
				// A missing user or password goes straight to the default credentials.
				if (Configuration.O3ECredentials.User == null || Configuration.O3ECredentials.Password == null)
				{
					UseDefaultCredentials();
				}
				else
				{
					Session = _sessionFactory.Create(Configuration.O3ECredentials);
				}
			}
			catch (O3EException exception)
			{
				// If authentication fails, try to use default credentials, as they were used before implementing configurable username and password.
				if (exception.ErrorCode == Data.ErrorCode.AccessDenied)
				{
					UseDefaultCredentials();
				}
				else
				{
					// Any other O3E error is rethrown, leaving Session null.
					throw;
				}
			}
			try
			{
				// A failed version lookup is logged and does not stop the session; the setter may
				// save a new server version.
				VersionInfo = O3ELibrary.GetInstance().GetServerVersionInfo(Configuration.O3ECredentials);
			}
			catch (O3EException)
			{
				_logger.Error("Couldn't retrieve version info for server '{0}", Configuration.HostName);
			}
			// The state is refreshed last, after a session has been created.
			ServerState = O3ELibrary.GetInstance().GetServerStatus(Configuration.O3ECredentials).ServerState;
		}

		public void CloseSession()
		{
			if (Session == null)
			{
				return;
			}
			Session.Dispose();
			// The state is reset to Unknown before Session is cleared, which raises
			// ServerStateChanged if it differed.
			ServerState = ServerState.Unknown;
			Session = null;
		}

		#endregion

		#region IDisposable Members
		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		protected virtual void Dispose(bool disposing)
		{
			// The disposing flag is not used; both paths close the session.
			CloseSession();
		}

		#endregion

		/// <summary>
		/// Invoked by <see cref="UpdateConfiguration"/> to notify subscribers. Raises the O3EServer.ServerConfigurationChanged event.
		/// </summary>
		/// <param name="configuration">the new configuration</param>
		/// <param name="oldConfiguration">the old configuration</param>
		private void OnConfigurationChanged(O3EServerConfiguration configuration, O3EServerConfiguration oldConfiguration)
		{
			if (ServerConfigurationChanged != null)
			{
				ServerConfigurationChanged(this,
					new O3EServerConfigurationChangedEventArgs
					{
						ServerId = Configuration.ServerId,
						Configuration = configuration,
						OldConfiguration = oldConfiguration
					});
			}
		}

		/// <summary>
		/// Overwrites the user name, password and OST port with fixed defaults, saves them through
		/// UpdateConfiguration, then opens a session; an exception from Create propagates to the
		/// caller.
		/// </summary>
		private void UseDefaultCredentials()
		{
			Configuration.O3EUserName = "backup_user";
			Configuration.O3EPassword = "<O3E_DEFAULT_PASSWORD>";
			Configuration.OstPort = 0;
			UpdateConfiguration();
			Session = _sessionFactory.Create(Configuration.O3ECredentials);
		}
	}
}
