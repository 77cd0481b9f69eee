using System;
using System.Diagnostics.CodeAnalysis;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.Repositories;
using Replay.Core.Contracts.Utilities;
using Replay.Core.Implementation.BackgroundJobs;
using Replay.Localization.Base.Contracts;

namespace Replay.Core.Implementation.Repositories.Jobs
{
    /// <summary>
    /// Mounts one repository as the child of a maintenance job; the repository itself does the
    /// work (and rebuilds its recovery points cache when the request asks for it).
    /// </summary>
    [SuppressMessage("Microsoft.Design", "CA1063:ImplementIDisposableCorrectly", Justification = "It's correct.")]
    [BackgroundJobStaticInfo(BackgroundJobType.MountRepository, IsCancelable = false, JobProgressUnitName = "percent")]
    public sealed class MountRepositoryJob : ChildBackgroundJob, IMountRepositoryJob
    {
        private IRepository _repository;

        public MountRepositoryJob(MountRepositoryJobRequest request)
            : base(request)
        {
        }

        public new MountRepositoryJobRequest Request => (MountRepositoryJobRequest)base.Request;

        public Guid RepositoryId => Request.RepositoryId;

        [ExternalDependency]
        public IRepositoriesProvider RepositoriesProvider { get; set; }

        protected override Action JobActionInternal => MountRepository;

        protected override void InitializeJobInternal()
        {
            Summary = Request.RefreshRecoveryPointsCache
                ? RepositoriesLocalization.RefreshingCacheAndMountingSpecifiedRepository
                : RepositoriesLocalization.MountingSpecifiedRepository;
            TotalWork = 100;
        }

        private void MountRepository()
        {
            // Looked up when the job runs: a repository being created is registered by the job before this one.
            if (!RepositoriesProvider.AllRepositories.TryGetValue(Request.RepositoryId, out _repository))
            {
                throw new InvalidOperationException(
                    RepositoriesLocalization.Culture.Format(RepositoriesLocalization.RepositoryIdHasNotBeenFound, Request.RepositoryId));
            }

            Phase = RepositoriesLocalization.MountingRepository;
            Progress = 0;
            _repository.Mount(Request, OnProgress);
            Progress = 100;
        }

        private void OnProgress(ulong current, ulong total)
        {
            // The repository reports in its own units; the job shows a whole percent.
            if (total > 0)
            {
                Progress = Math.Min(100UL, (ulong)Math.Floor((double)current / total * 100));
            }
        }
    }
}
