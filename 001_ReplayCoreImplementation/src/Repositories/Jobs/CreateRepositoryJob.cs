/*
 * Creates or opens a repository as a parent background job that runs two or three child jobs one
 * after another: register, mount and, if requested, load recovery points. Initialization copies
 * the repository id and host from the request, builds the child jobs and sets a summary that
 * depends on OpenExisting. When run, the job checks server and repository restrictions if a server
 * host name is given, then starts each child and waits for it to finish. If the repository can
 * then be found as an internal repository, it is marked maintained, its maintenance is reported
 * finished, and the security info is written.
 */
using System;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.O3E;
using Replay.Core.Contracts.O3E.ServerManagement;
using Replay.Core.Contracts.Repositories;
using Replay.Core.Contracts.Utilities;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Contracts.Licensing;
using Replay.Core.Implementation.BackgroundJobs;
using Replay.Core.Implementation.O3E;
using Replay.Core.Implementation.O3E.DR;
using Replay.Localization.Base.Contracts;

namespace Replay.Core.Implementation.Repositories.Jobs
{
    [BackgroundJobStaticInfo(BackgroundJobType.CreateRepositoryJob, IsCancelable = false, JobProgressUnitName = @"percent")]
    public class CreateRepositoryJob : ParentBackgroundJob, ICreateRepositoryJob
    {
        #region Private Fields

        /// <summary>
        /// Set in InitializeJobInternal before the child jobs are built, because every child
        /// request and the final lookup in DoJob read it.
        /// </summary>
        private Guid _repositoryId;
        private string _repositoryHost;

        #endregion

        #region Constructor

        public CreateRepositoryJob(CreateRepositoryJobRequest request) : base(request)
        {            
        }

        #endregion

        #region Public properties

        /// <summary>
        /// Narrows the base request to the request type this job's constructor takes.
        /// </summary>
        public new CreateRepositoryJobRequest Request
        {
            get
            {
                return (CreateRepositoryJobRequest)base.Request;
            }
        }

        #endregion

        #region External Dependencies
                        
        [ExternalDependency]
        public IBackgroundJobInstanceBuilder BackgroundJobInstanceBuilder { get; set; }

        [ExternalDependency]
        public IRepositoriesProvider RepositoriesProvider { get; set; }

        [ExternalDependency]
        public IO3ERepositoryService RepositoryService { get; set; }

        [ExternalDependency]
        public IO3EServerService ServerService { get; set; }

        [ExternalDependency]
        public IRepositoriesMaintenanceManager RepositoriesMaintenanceManager { get; set; }

        [ExternalDependency]
        public ILicenseService LicenseService { get; set; }
      
        #endregion

        #region IRepositoryJob Implementation

        public Guid RepositoryId
        {
            get
            {
                return _repositoryId;
            }
        }

        public string RepositoryHost
        {
            get
            {
                return _repositoryHost;
            }
        }

        #endregion

        #region ParentBackgroundJob Implementation

        protected override Action JobActionInternal
        {
            get
            {
                return DoJob;
            }
        }

        /// <summary>
        /// Child jobs are cancelled before the base cancel runs.
        /// </summary>
        public override void Cancel()
        {
            CancelChildJobsManually();
            base.Cancel();
        }

        /// <summary>
        /// The id and host must be assigned before CreateChildJobs, since the child requests copy
        /// _repositoryId.
        /// </summary>
        protected override void InitializeJobInternal()
        {
            _repositoryId = Request.RepositoryConfiguration.Id;
            _repositoryHost = Request.O3ECredentials.Host;

            CreateChildJobs();

            // Only the summary text differs between opening and creating; the same child jobs are
            // built in both cases.
            if (Request.OpenExisting)
            {
                Summary = SafeFormatter.Format(O3ELocalization.Culture, O3ELocalization.OpenRepository, Request.RepositoryConfiguration.DisplayName);
            }
            else
            {
                Summary = SafeFormatter.Format(O3ELocalization.Culture, O3ELocalization.CreateRepository, Request.RepositoryConfiguration.DisplayName);
            }
        }

        #endregion

        #region Private Methods

        private void DoJob()
        {
            // Restrictions are checked only when a server configuration with a non-empty host name
            // is supplied; otherwise validation is skipped.
            if (Request.ServerConfiguration != null && !string.IsNullOrEmpty(Request.ServerConfiguration.HostName))
            {
                ServerService.ValidateServerRestrictions(Request.ServerConfiguration.HostName);
                ServerService.ValidateRepositoryRestrictions(Request.ServerConfiguration.HostName);
            }

            // Each child is waited on before the next starts, so they run strictly in the order
            // they were added by CreateChildJobs.
            foreach (var createRepositoryChildJob in ChildJobs)
            {
                createRepositoryChildJob.StartJob();
                createRepositoryChildJob.Wait();
            }

            // If the entry is not an IO3ERepositoryInternal, the as cast yields null and the steps
            // below are skipped.
            var repository = RepositoriesProvider.O3ERepositories[_repositoryId] as IO3ERepositoryInternal;
            
            if (repository != null)
            {
                repository.Maintained = true;
                RepositoriesMaintenanceManager.SetMaintenanceRepositoryFinished(_repositoryId);

                // ShouldLoadRecoveryPoints is passed on here as well as deciding whether the load
                // child job exists.
                RepositoryService.WriteCoreSecurityInfo(_repositoryId, Request.SecurityConfiguration, Request.ShouldLoadRecoveryPoints);
            }
        }

        /// <summary>
        /// Builds two children, or three when ShouldLoadRecoveryPoints is set; register is added
        /// first and mount second.
        /// </summary>
        private void CreateChildJobs()
        {
            var repositoryCreateJob = CreateO3ERepositoryCreateJob();
            AddChildJob(repositoryCreateJob);

            var mountRepositoryJob = CreateMountRepositoryJob();
            AddChildJob(mountRepositoryJob);

            if (Request.ShouldLoadRecoveryPoints)
            {
                var loadRecoveryPointsJob = CreateLoadRecoveryPointsJob();
                AddChildJob(loadRecoveryPointsJob);
            }
        }

        /// <summary>
        /// The mount is flagged as a newly created repository and skips the recovery points cache
        /// refresh, even when an existing repository is being opened.
        /// </summary>
        private IChildBackgroundJob CreateMountRepositoryJob()
        {
            var mountRepositoryJobRequest = new MountRepositoryJobRequest
            {
                ParentBackgroundJob = this,
                RepositoryId = _repositoryId,
                RefreshRecoveryPointsCache = false,
                IsNewlyCreatedRepository = true,
                RepositoryName = Request.RepositoryConfiguration.DisplayName
            };

            return BackgroundJobInstanceBuilder.CreateJob(mountRepositoryJobRequest);
        }

        private IChildBackgroundJob CreateO3ERepositoryCreateJob()
        {
            // Writes the id captured during initialization back into the configuration handed to
            // the register job, so both refer to the same repository id.
            Request.RepositoryConfiguration.Id = _repositoryId;
            var registerRepositoryJobRequest = new RegisterRepositoryJobRequest
            {
                ParentBackgroundJob = this,
                SecurityConfiguration = Request.SecurityConfiguration,
                RepositoryConfiguration = Request.RepositoryConfiguration,
                ServerConfiguration = Request.ServerConfiguration,
                OpenExisting = Request.OpenExisting
            };

            return BackgroundJobInstanceBuilder.CreateJob(registerRepositoryJobRequest);
        }

        /// <summary>
        /// The request variable name says create, but this builds a LoadRecoveryPointsJobRequest
        /// for the same repository id and display name.
        /// </summary>
        private IChildBackgroundJob CreateLoadRecoveryPointsJob()
        {
            var createRepositoryJobRequest = new LoadRecoveryPointsJobRequest
            {
                ParentBackgroundJob = this,
                RepositoryId = _repositoryId,
                RepositoryName = Request.RepositoryConfiguration.DisplayName
            };

            return BackgroundJobInstanceBuilder.CreateJob(createRepositoryJobRequest);
        }
        
        #endregion
    }
}
