/*
 * Start, lookup and teardown all go through one dictionary keyed by the id each new session
 * reports. StartInstallationSession builds a Linux or a Windows session, gives it the shared
 * factories and installers folder, attaches the configuration and stores it. Later calls reach it
 * by that id until teardown removes and disposes it. GetVersionFromInstaller stands apart from the
 * sessions and only reads the installers folder.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using Replay.Common.Contracts.WmiApi;
using Replay.Common.Contracts.WmiApi.Services;
using Replay.Common.O3E.Phantom.Contracts.Storage;
using Replay.Core.Contracts.O3E.Phantom;
using Replay.Core.Contracts.O3E.Phantom.O3EServiceDeployment;
using Replay.Core.Implementation.O3E.Phantom.O3EServiceDeployment.Linux;
using Replay.Core.Implementation.O3E.Phantom.O3EServiceDeployment.Windows;
using Replay.Logging;

namespace Replay.Core.Implementation.O3E.Phantom.O3EServiceDeployment
{
    /// <summary>
    /// Keeps the deployments of the storage server in progress by id: a deployment starts with its configuration,
    /// the deploy and upgrade jobs find it by id, and it ends with its teardown. The kind of session (Windows or
    /// Linux) follows the configuration.
    /// </summary>
    public class O3EServiceDeploySessionsManager : IO3EServiceDeploySessionsManager
    {
        /// <summary>Folder, beside the Core's program, of the installers of the storage server.</summary>
        public const string InstallersFolderName = "O3EInstallers";

        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

        /// <summary>
        /// A concurrent dictionary lets jobs on different threads start, find and end sessions
        /// without a lock; a session found here has not been torn down.
        /// </summary>
        private readonly ConcurrentDictionary<Guid, IO3EDeploySession> _sessions = new ConcurrentDictionary<Guid, IO3EDeploySession>();
        private readonly IWmiWrapperFactory _wmiWrapperFactory;
        private readonly IWindowsPrivilegesChecker _privilegesChecker;
        private readonly IO3ESessionFactory _sessionFactory;
        private readonly IO3ERepositoryService _repositoryService;
        /// <summary>
        /// By default the O3EInstallers folder under the AppDomain base directory; the second
        /// constructor takes any path. No constructor argument is checked for null.
        /// </summary>
        private readonly string _installersLocation;

        public O3EServiceDeploySessionsManager(IWmiWrapperFactory wmiWrapperFactory, IWindowsPrivilegesChecker privilegesChecker,
            IO3ESessionFactory sessionFactory, IO3ERepositoryService repositoryService)
            : this(wmiWrapperFactory, privilegesChecker, sessionFactory, repositoryService,
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, InstallersFolderName))
        {
        }

        public O3EServiceDeploySessionsManager(IWmiWrapperFactory wmiWrapperFactory, IWindowsPrivilegesChecker privilegesChecker,
            IO3ESessionFactory sessionFactory, IO3ERepositoryService repositoryService, string installersLocation)
        {
            _wmiWrapperFactory = wmiWrapperFactory;
            _privilegesChecker = privilegesChecker;
            _sessionFactory = sessionFactory;
            _repositoryService = repositoryService;
            _installersLocation = installersLocation;
        }

        public Guid StartInstallationSession(O3EDeployConfiguration configuration)
        {
            if (configuration == null)
            {
                throw new ArgumentNullException(nameof(configuration));
            }

            // Every configuration that is not Linux gets a Windows session, and only that kind
            // receives the WMI factory and privileges checker.
            IO3EDeploySession session = configuration.IsLinux()
                ? (IO3EDeploySession)new O3EDeploySessionLinux(_sessionFactory, _repositoryService, _installersLocation)
                : new O3EDeploySessionWindows(_wmiWrapperFactory, _privilegesChecker, _sessionFactory, _repositoryService, _installersLocation);
            // The configuration is set before the session is stored, so GetSession never returns a
            // session without one.
            session.Configuration = configuration;
            // The indexer assigns, so a repeated id would replace the stored session without
            // disposing it.
            _sessions[session.Id] = session;
            _logger.Info("Deployment session '{0}' of the storage server to '{1}' started", session.Id, configuration.HostName);
            return session.Id;
        }

        /// <summary>The session with the id, or null when there is none (it ended or never was).</summary>
        public IO3EDeploySession GetSession(Guid sessionId)
        {
            IO3EDeploySession session;
            return _sessions.TryGetValue(sessionId, out session) ? session : null;
        }

        public void TeardownInstallationSession(Guid sessionId)
        {
            IO3EDeploySession session;
            // TryRemove makes teardown repeatable: an unknown or already removed id does nothing,
            // and only the one call that removes a session disposes it, provided it is
            // IDisposable.
            if (_sessions.TryRemove(sessionId, out session))
            {
                _logger.Info("Deployment session '{0}' ended", sessionId);
                (session as IDisposable)?.Dispose();
            }
        }

        /// <summary>
        /// The product version of the newest installer shipped with the Core; null when none is there.
        /// </summary>
        public Version GetVersionFromInstaller()
        {
            // A missing or unset folder gives null instead of an exception.
            if (string.IsNullOrEmpty(_installersLocation) || !Directory.Exists(_installersLocation))
            {
                _logger.Warn("No installers of the storage server at '{0}'", _installersLocation);
                return null;
            }

            Version newest = null;
            // Every file in the folder is read, not only installers; files whose ProductVersion is
            // missing or will not parse as a Version are skipped.
            foreach (var file in Directory.GetFiles(_installersLocation))
            {
                var info = FileVersionInfo.GetVersionInfo(file);
                Version version;
                // Version compares component by component as numbers, so 10.0.1 is newer than
                // 9.5.0 even though "9" sorts after "1" as text.
                if (Version.TryParse(info.ProductVersion ?? string.Empty, out version) && (newest == null || version > newest))
                {
                    newest = version;
                }
            }

            // Also null when the folder holds no file with a parsable version.
            return newest;
        }
    }
}
