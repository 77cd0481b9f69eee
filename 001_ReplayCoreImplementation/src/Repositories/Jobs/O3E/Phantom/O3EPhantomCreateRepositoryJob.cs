/*
 * Runs a fixed chain of child jobs for one repository. InitializeJobInternal reads the repository
 * id and host, builds every child in run order and sets the summary. DoJob then starts and waits
 * for each child in turn before it flags the repository. The id read at initialization feeds both
 * the child requests and DoJob's lookup, so initialization must come first. Cancel reaches the
 * children as well as the parent.
 */
using System;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.O3E.Phantom;
using Replay.Core.Contracts.Repositories;
using Replay.Core.Contracts.Repositories.O3E.Phantom;
using Replay.Core.Contracts.Utilities;
using Replay.Core.Implementation.BackgroundJobs;
using Replay.Core.Implementation.O3E.Phantom;
using Replay.Localization.Base.Contracts;

namespace Replay.Core.Implementation.Repositories.Jobs.O3E.Phantom
{
    /// <summary>
    /// Creates (or opens) a Phantom O3E repository: deploys the storage server's service first when the request asks
    /// for it, then registers the repository, mounts it and, when asked, loads its recovery points, one child job after
    /// the other. At the end the repository counts as maintained and the Core's security info is written to it.
    /// </summary>
    [BackgroundJobStaticInfo(BackgroundJobType.CreateRepositoryJob, IsCancelable = false, JobProgressUnitName = @"percent")]
    public class O3EPhantomCreateRepositoryJob : ParentBackgroundJob, IO3EPhantomCreateRepositoryJob
    {
        /// <summary>
        /// Taken from the request's repository configuration during initialization; stays
        /// Guid.Empty until then.
        /// </summary>
        private Guid _repositoryId;
        private string _repositoryHost;

        public O3EPhantomCreateRepositoryJob(O3EPhantomCreateRepositoryJobRequest request) : base(request)
        {
        }

        public new O3EPhantomCreateRepositoryJobRequest Request => (O3EPhantomCreateRepositoryJobRequest)base.Request;

        [ExternalDependency]
        public IBackgroundJobInstanceBuilder BackgroundJobInstanceBuilder { get; set; }

        [ExternalDependency]
        public IRepositoriesProvider RepositoriesProvider { get; set; }

        [ExternalDependency]
        public IO3ERepositoryService RepositoryService { get; set; }

        [ExternalDependency]
        public IRepositoriesMaintenanceManager RepositoriesMaintenanceManager { get; set; }

        public Guid RepositoryId => _repositoryId;

        public string RepositoryHost => _repositoryHost;

        protected override Action JobActionInternal => DoJob;

        public override void Cancel()
        {
            CancelChildJobsManually();
            base.Cancel();
        }

        protected override void InitializeJobInternal()
        {
            _repositoryId = Request.RepositoryConfiguration.Id;
            // With credentials, their host wins; otherwise the server configuration's host name is
            // used, so that configuration must be set when no credentials are given.
            _repositoryHost = Request.O3ECredentials != null ? Request.O3ECredentials.Host : Request.ServerConfiguration.HostName;

            // Child jobs are built here, once, and the order in which they are added is the order
            // DoJob runs them in.
            CreateChildJobs();

            Summary = Request.OpenExisting
                ? SafeFormatter.Format(O3ELocalization.Culture, O3ELocalization.OpenRepository, Request.RepositoryConfiguration.DisplayName)
                : SafeFormatter.Format(O3ELocalization.Culture, O3ELocalization.CreateRepository, Request.RepositoryConfiguration.DisplayName);
        }

        private void DoJob()
        {
            // Each child waits for the one before it: the service is deployed before the repository is registered, and
            // the repository is registered before it is mounted.
            foreach (var childJob in ChildJobs)
            {
                childJob.StartJob();
                // The loop blocks on each child, so DoJob returns only after the last child has
                // finished.
                childJob.Wait();
            }

            // The lookup comes after every child has finished; the as cast leaves null for a
            // repository of any other type.
            var repository = RepositoriesProvider.O3EPhantomRepositories[_repositoryId] as IO3ERepositoryInternal;
            // When no matching repository is found, the maintenance flag, the maintenance manager
            // and the security info are all left untouched.
            if (repository != null)
            {
                repository.Maintained = true;
                RepositoriesMaintenanceManager.SetMaintenanceRepositoryFinished(_repositoryId);

                // The recovery-point flag from the request is passed on with the security
                // configuration.
                RepositoryService.WriteCoreSecurityInfo(_repositoryId, Request.SecurityConfiguration, Request.ShouldLoadRecoveryPoints);
            }
        }

        private void CreateChildJobs()
        {
            // The deploy child is added first, so when deployment is needed it runs before
            // registration.
            if (Request.IsDeployRequired)
            {
                AddChildJob(BackgroundJobInstanceBuilder.CreateJob(new O3EServiceDeployJobRequest
                {
                    ParentBackgroundJob = this,
                    DeploySessionId = Request.DeploymentSessionId
                }));
            }

            Request.RepositoryConfiguration.Id = _repositoryId;
            AddChildJob(BackgroundJobInstanceBuilder.CreateJob(new O3EPhantomRegisterRepositoryJobRequest
            {
                ParentBackgroundJob = this,
                SecurityConfiguration = Request.SecurityConfiguration,
                RepositoryConfiguration = Request.RepositoryConfiguration,
                ServerConfiguration = Request.ServerConfiguration,
                OpenExisting = Request.OpenExisting
            }));

            // Mounting is told the repository is newly created and not to refresh its recovery
            // point cache.
            AddChildJob(BackgroundJobInstanceBuilder.CreateJob(new MountRepositoryJobRequest
            {
                ParentBackgroundJob = this,
                RepositoryId = _repositoryId,
                RefreshRecoveryPointsCache = false,
                IsNewlyCreatedRepository = true,
                RepositoryName = Request.RepositoryConfiguration.DisplayName
            }));

            // Loading recovery points is added last, after mounting, and only when the request
            // asks for it.
            if (Request.ShouldLoadRecoveryPoints)
            {
                AddChildJob(BackgroundJobInstanceBuilder.CreateJob(new LoadRecoveryPointsJobRequest
                {
                    ParentBackgroundJob = this,
                    RepositoryId = _repositoryId,
                    RepositoryName = Request.RepositoryConfiguration.DisplayName
                }));
            }
        }
    }
}
