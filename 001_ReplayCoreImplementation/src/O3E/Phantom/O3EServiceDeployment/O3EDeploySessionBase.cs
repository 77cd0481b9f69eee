using System;
using System.Globalization;
using System.Linq;
using Replay.Common.O3E.Phantom.Contracts;
using Replay.Common.O3E.Phantom.Contracts.O3EFileSystem.Data;
using Replay.Common.O3E.Phantom.Contracts.Storage;
using Replay.Core.Contracts.O3E.Phantom;
using Replay.Core.Contracts.O3E.Phantom.O3EServiceDeployment;
using Replay.Logging;

namespace Replay.Core.Implementation.O3E.Phantom.O3EServiceDeployment
{
    /// <summary>
    /// What deployments to Windows and to Linux share: the session id, the configuration, and talking to the
    /// storage server once its service runs.
    /// </summary>
    public abstract class O3EDeploySessionBase
    {
        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

        protected O3EDeploySessionBase(IO3ERepositoryService repositoryService, IO3ESessionFactory sessionFactory)
        {
            RepositoryService = repositoryService;
            SessionFactory = sessionFactory;
            Id = Guid.NewGuid();
        }

        public Guid Id { get; }

        public O3EDeployConfiguration Configuration { get; set; }

        protected IO3ERepositoryService RepositoryService { get; }

        protected IO3ESessionFactory SessionFactory { get; }

        /// <summary>
        /// Asks the running storage server whether it answers. A server that answers runs on its own and needs
        /// nothing installed; one that does not answer throws <see cref="TimeoutException"/>, which the deployments
        /// take as a service present but not ready.
        /// </summary>
        public virtual TargetMachineInfo GetServiceState()
        {
            var credentials = new O3ECredentials { Host = Configuration.HostName };
            if (!RepositoryService.TestConnection(credentials, true))
            {
                throw new TimeoutException(string.Format(CultureInfo.InvariantCulture,
                    "The storage server on '{0}' does not answer", Configuration.HostName));
            }

            _logger.Debug("The storage server on '{0}' answers", Configuration.HostName);
            return new TargetMachineInfo
            {
                TargetMachineState = TargetMachineState.AutonomousMode,
                OperationSystemType = Configuration.IsLinux() ? OSType.Linux : OSType.Windows
            };
        }

        /// <summary>
        /// Waits until the storage server answers with the credentials; a refusal of the credentials is passed on
        /// as <see cref="O3EException"/> with <see cref="ErrorCode.AuthenticationFailure"/>.
        /// </summary>
        public void WaitForServiceAvailable(O3ECredentials credentials)
        {
            if (credentials == null)
            {
                throw new ArgumentNullException(nameof(credentials));
            }

            RepositoryService.WaitUntilServiceAvailable(credentials);
        }

        /// <summary>
        /// Creates the storage server user of the configuration (its O3E user name and password) through a
        /// session with the default credentials of the host; a user that already exists is left as it is.
        /// </summary>
        public void CreateCustomUser()
        {
            if (string.IsNullOrEmpty(Configuration.O3EUserName) || string.IsNullOrEmpty(Configuration.Password))
            {
                throw new InvalidOperationException(string.Format(CultureInfo.InvariantCulture,
                    "No user name and password are given for the storage server on '{0}'", Configuration.HostName));
            }

            using (var session = SessionFactory.Create(O3ECredentials.DefaultCredentials(Configuration.HostName)))
            {
                if (session.UserManagement.Users.Contains(Configuration.O3EUserName, StringComparer.OrdinalIgnoreCase))
                {
                    _logger.Debug("The storage server on '{0}' already has the user '{1}'", Configuration.HostName, Configuration.O3EUserName);
                    return;
                }

                session.UserManagement.Add(Configuration.O3EUserName, Configuration.Password);
                _logger.Info("Created the user '{0}' on the storage server on '{1}'", Configuration.O3EUserName, Configuration.HostName);
            }
        }
    }
}
