/*
 * Upgrades the O3E service on a host by running child jobs in a fixed order: stop server activity,
 * deploy the service, then mount each repository on that host and load its recovery points.
 * InitializeJobInternal picks the repositories that live on the session's host, writes the summary
 * and creates all the child jobs. DoJob first checks that the service was installed by this core.
 * If not, it falls back to installing only what is required when a valid repository structure is
 * present. The first repository error is rethrown only after the maintenance state is closed, and
 * the deploy session is torn down in every outcome.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.O3E.Phantom;
using Replay.Core.Contracts.O3E.Phantom.O3EServiceDeployment;
using Replay.Core.Contracts.O3E.Phantom.ServerManagement;
using Replay.Core.Contracts.Repositories;
using Replay.Core.Contracts.Repositories.O3E.Phantom;
using Replay.Core.Contracts.Utilities;
using Replay.Core.Implementation.BackgroundJobs;
using Replay.Core.Implementation.O3E.Phantom;
using Replay.Core.Implementation.O3E.Phantom.ServerManagement;
using Replay.Core.Implementation.O3E.Phantom.O3EServiceDeployment;
using Replay.Common.Implementation.Utilities;
using Replay.Common.O3E.Phantom.Contracts;
using Replay.Localization.Base.Contracts;

namespace Replay.Core.Implementation.Repositories.Jobs.O3E.Phantom
{
    [BackgroundJobStaticInfo(BackgroundJobType.O3EServiceUpgrade, IsCancelable = false)]
    public class O3EServiceUpgradeJob : O3EServerJobBase, IO3EServiceUpgradeJob
    {
        /// <summary>
        /// Holds a deferred LINQ query, so each enumeration filters
        /// RepositoriesProvider.O3EPhantomRepositories again rather than reading a fixed snapshot.
        /// </summary>
        private IEnumerable<IO3ERepository> _repositories;

        /// <summary>
        /// Backing field for FirstException. DoJob rethrows it once every repository step has run.
        /// </summary>
        private Exception _firstException;

        public O3EServiceUpgradeJob(O3EServiceUpgradeJobRequest request) : base(request)
        {
        }

        [ExternalDependency]
        public IO3EServiceDeploySessionsManager O3EDeploySessionManager { get; set; }

        [ExternalDependency]
        public IRepositoriesProvider RepositoriesProvider { get; set; }

        public O3EServiceUpgradeJobRequest Request => (O3EServiceUpgradeJobRequest) base.Request;

        public override Guid O3EServerId => this.Request.ServerId;

        public override IEnumerable<IO3ERepository> Repositories => this._repositories;

        protected override Exception FirstException
        {
            get { return this._firstException; }
            set { this._firstException = value; }
        }

        protected override Action JobActionInternal => DoJob;

        protected override void InitializeJobInternal()
        {
            var hostName = this.O3EDeploySessionManager.GetSession(this.Request.DeploySessionId).Configuration.HostName;
            // For a local host, any repository whose host name also counts as local matches, such
            // as a machine name against "localhost". Otherwise host names must match exactly,
            // ignoring case.
            this._repositories = NetworkHelper.IsLocalHostStatic(hostName)
                ? this.RepositoriesProvider.O3EPhantomRepositories.Values.Where(x => NetworkHelper.IsLocalHostStatic(x.RepositoryInfo.HostName))
                : this.RepositoriesProvider.O3EPhantomRepositories.Values.Where(x =>
                    x.RepositoryInfo.HostName.Equals(hostName, StringComparison.OrdinalIgnoreCase));
            // The version shown is taken from the first matching repository. With no repository,
            // or one that is not IO3ERepositoryInternal, the summary shows Unknown.
            var repository = this._repositories.FirstOrDefault() as IO3ERepositoryInternal;
            var o3EVersionString = repository != null && repository.ServerVersionInfo != null
                ? repository.ServerVersionInfo.Version.ToString()
                : O3ELocalization.Unknown;
            var installerVersion = this.O3EDeploySessionManager.GetVersionFromInstaller();
            var installerVersionString = installerVersion != null ? installerVersion.ToString() : O3ELocalization.Unknown;
            this.Summary = SafeFormatter.Format(O3ELocalization.Culture, O3ELocalization.O3EServiceUpgrade, hostName,
                o3EVersionString, installerVersionString);
            this.Logger.Info("Upgrading RDS server on host: '{0}' from '{1}' to '{2}'", hostName,
                    o3EVersionString, installerVersionString);
            // Child jobs are created during initialization, so DoJob can look up the stop and
            // deploy jobs by type. Those First calls throw if either job is missing.
            this.CreateChildJobs();
        }

        private void DoJob()
        {
            try
            {
                this.Phase = SafeFormatter.Format(O3ELocalization.Culture,
                    O3ELocalization.O3EServiceCheckIfInstalled);
                try
                {
                    this.O3EDeploySessionManager.GetSession(this.Request.DeploySessionId).EnsureServiceInstalledByCore();
                }
                catch (O3EServerInstallationException)
                {
                    // Try to locate final repository structure and use this instead
                    if (this.O3EDeploySessionManager.GetSession(this.Request.DeploySessionId).IsRepositoryStructureValid())
                    {
                        // A service not installed by this core is accepted only when a usable
                        // repository structure exists; then the deploy installs only the required
                        // parts. Otherwise the installation exception is rethrown.
                        this.O3EDeploySessionManager.GetSession(this.Request.DeploySessionId).Configuration.InstallOnlyRequired = true;
                    }
                    else
                    {
                        throw;
                    }
                }
                this.Phase = SafeFormatter.Format(
                    RepositoriesLocalization.Culture,
                    RepositoriesLocalization.CancellingAllRepositoryServerTasks,
                    this.O3EDeploySessionManager.GetSession(this.Request.DeploySessionId).Configuration.HostName
                    );


                // The stop job unmounts the repositories and must finish (Wait) before the deploy
                // job touches the service.
                var stopTask = this.ChildJobs.First(job => job is O3EServerStopActivityJob);
                stopTask.StartJob();
                ((IProlongedAction) stopTask).Wait();

                this.Phase = SafeFormatter.Format(O3ELocalization.Culture, O3ELocalization.O3EServiceUpgrading);
                // The deploy job runs the service upgrade under the same deploy session id, and
                // this job waits for it before mounting repositories.
                var deployTask = this.ChildJobs.First(job => job is O3EServiceDeployJob);
                deployTask.StartJob();
                ((IProlongedAction) deployTask).Wait();
                // The same createdRepositories list is passed to the mounting, recovery-point and
                // finishing steps, so all three work on one collection.
                var createdRepositories = new List<Guid>();

                this.Phase = SafeFormatter.Format(O3ELocalization.Culture, O3ELocalization.O3ERepositoryMounting);
                // first of all, let's go through attach/start for existing repositories
                this.StartMaintainRepositoryJobs(createdRepositories);

                this.Phase = SafeFormatter.Format(O3ELocalization.Culture,
                        O3ELocalization.LoadingRecoveryPointsForO3ERepository);
                this.StartLoadRecoveryPointsJob(createdRepositories);

                this.SetMaintenanceRepositoryFinished(createdRepositories);
                // The recorded first error is thrown only after SetMaintenanceRepositoryFinished,
                // so the maintenance state is closed even when a repository step failed.
                if (this._firstException != null)
                {
                    throw this._firstException;
                }
            }
            catch (Exception ex)
            {
                // The failure is logged with the session's host name, or with Unknown when no
                // session is found, and then rethrown.
                this.Logger.ErrorException(ex,
                    this.O3EDeploySessionManager.GetSession(this.Request.DeploySessionId) != null
                        ? SafeFormatter.Format(O3ELocalization.Culture, O3ELocalization.O3EServiceUpgradeFailed,
                            this.O3EDeploySessionManager.GetSession(this.Request.DeploySessionId).Configuration.HostName)
                        : // this should never happen
                        SafeFormatter.Format(O3ELocalization.Culture, O3ELocalization.O3EServiceUpgradeFailed,
                            O3ELocalization.Unknown));
                throw;
            }
            finally
            {
                this.O3EDeploySessionManager.TeardownInstallationSession(this.Request.DeploySessionId);
            }
        }

        /// <summary>
        /// Children are added as stop, deploy, then one mount job and one recovery-point job per
        /// repository, in that order. The repository list is enumerated here, at initialization
        /// time.
        /// </summary>
        private void CreateChildJobs()
        {
            // Stop Server Activity
            var stopJob = this.CreateStopO3EActivitiesJob();

            this.AddChildJob(stopJob);
            var deployJob = this.CreateO3EServiceDeployJob();
            this.AddChildJob(deployJob);

            foreach (var repository in this._repositories)
            {
                var mountJob = this.CreateMountRepositoryJob(repository.Id, repository.Name);
                this.AddChildJob(mountJob);

                var recoveryPointJob = this.CreateLoadRecoveryPointsJob(repository.Id, repository.Name);
                this.AddChildJob(recoveryPointJob);
            }
        }

        /// <summary>
        /// The stop request tells the server to unmount its repositories, targeting the server id
        /// and host taken from this job's request.
        /// </summary>
        private IChildBackgroundJob CreateStopO3EActivitiesJob()
        {
            var request = new O3EServerStopActivityJobRequest
            {
                ParentBackgroundJob = this,
                RepositoriesShouldBeUnmounted = true,
                O3EServerId = this.Request.ServerId,
                O3EServerHost = this.Request.ServerHost
            };
            return (IChildBackgroundJob) BackgroundJobInstanceBuilder.CreateJob(request);
        }


        private IChildBackgroundJob CreateO3EServiceDeployJob()
        {
            // The deploy child gets this job's DeploySessionId, so both jobs read the same session
            // configuration, including the InstallOnlyRequired flag set in DoJob.
            var request = new O3EServiceDeployJobRequest {ParentBackgroundJob = this, DeploySessionId = Request.DeploySessionId};
            return (IChildBackgroundJob) BackgroundJobInstanceBuilder.CreateJob(request);
        }
    }
}
