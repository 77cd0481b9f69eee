using System;
using System.Globalization;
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
    }
}
