/*
 * Runs a repository check as a child job. Initialization looks the repository up by id and throws
 * if it is absent; the job action then branches on the repository's type. A DVM repository gets
 * one file check per file system, run in turn and waited on, with progress accumulated across
 * them. Each of the two O3E kinds gets one integrity verification whose done/total counts map to a
 * percent, and any other type does nothing after progress is reset.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.Repositories;
using Replay.Core.Contracts.Utilities;
using Replay.Core.Implementation.BackgroundJobs;
using Replay.Localization.Base.Contracts;

namespace Replay.Core.Implementation.Repositories.Jobs
{
    /// <summary>
    /// Checks (and repairs) the file systems of a repository as the child of a maintenance or an
    /// integrity check: for a DVM repository the file systems the request lists (all of them when
    /// it lists none), for an O3E repository the integrity of its store.
    /// </summary>
    [SuppressMessage("Microsoft.Design", "CA1063:ImplementIDisposableCorrectly", Justification = "It's correct.")]
    [BackgroundJobStaticInfo(BackgroundJobType.CheckRepository, IsCancelable = true, JobProgressUnitName = "percent")]
    public sealed class CheckRepositoryJob : ChildBackgroundJob, ICheckRepositoryJob
    {
        /// <summary>
        /// Set by InitializeJobInternal and read by CheckRepository.
        /// </summary>
        private IRepository _repository;

        public CheckRepositoryJob(CheckRepositoryRequest request)
            : base(request)
        {
        }

        public new CheckRepositoryRequest Request => (CheckRepositoryRequest)base.Request;

        public Guid RepositoryId => Request.RepositoryId;

        [ExternalDependency]
        public IRepositoriesProvider RepositoriesProvider { get; set; }

        protected override Action JobActionInternal => CheckRepository;

        protected override void InitializeJobInternal()
        {
            // A missing id throws here instead of leaving _repository null for CheckRepository.
            if (!RepositoriesProvider.AllRepositories.TryGetValue(Request.RepositoryId, out _repository))
            {
                throw new InvalidOperationException(
                    RepositoriesLocalization.Culture.Format(RepositoriesLocalization.RepositoryIdHasNotBeenFound, Request.RepositoryId));
            }

            Summary = RepositoriesLocalization.CheckRepository;
        }

        private void CheckRepository()
        {
            Phase = RepositoriesLocalization.CheckingFilesystems;

            // DVM is tested first and returns, so its scale of 100 units per file system is not
            // replaced by the 100-unit scale set below.
            var dvmRepository = _repository as IDvmRepository;
            if (dvmRepository != null)
            {
                CheckFileSystems(dvmRepository);
                return;
            }

            TotalWork = 100;
            Progress = 0;
            var o3eRepository = _repository as Replay.Core.Contracts.O3E.IO3ERepository;
            if (o3eRepository != null)
            {
                o3eRepository.VerifyIntegrity(CancellationToken, OnStoreProgress);
                return;
            }

            // A second IO3ERepository from another namespace, hence the full names; its
            // VerifyIntegrity takes an extra argument, passed as null.
            var o3ePhantomRepository = _repository as Replay.Core.Contracts.O3E.Phantom.IO3ERepository;
            if (o3ePhantomRepository != null)
            {
                o3ePhantomRepository.VerifyIntegrity(CancellationToken, null, OnStoreProgress);
            }
        }

        private void CheckFileSystems(IDvmRepository dvmRepository)
        {
            // A null or empty id list means every file system in the repository's configuration.
            List<Guid> fileIds = Request.RepositoryFileSystemIdCollection != null && Request.RepositoryFileSystemIdCollection.Any()
                ? Request.RepositoryFileSystemIdCollection.ToList()
                : dvmRepository.Configuration.FileConfigurations.Select(x => x.Id).ToList();

            // Each file system counts 100 units, so the progress of one check is its percent.
            TotalWork = (ulong)fileIds.Count * 100;
            Progress = 0;
            for (var index = 0; index < fileIds.Count; index++)
            {
                // Checked only between file systems, so cancellation lands at the next boundary
                // unless the running check observes the token itself.
                CancellationToken.ThrowIfCancellationRequested();
                // Units already finished; for example, with 3 file systems, index 1 starts at 100
                // of 300.
                var done = (ulong)index * 100;
                // The fraction is clamped to [0,1] so one check stays within its own 100 units.
                // For example, 0.456 at index 1 gives 100 + floor(45.6) = 145. Each closure
                // captures its own done, because done is declared inside the loop.
                Action<object, double> progressCallback = (state, fraction) => Progress = done + (ulong)Math.Floor(Math.Max(0, Math.Min(1, fraction)) * 100);
                using (var task = dvmRepository.StartFileCheck(fileIds[index], CancellationToken, progressCallback, null))
                {
                    // Waiting keeps the checks sequential. A failed check makes Wait throw an
                    // AggregateException, and the remaining file systems are skipped.
                    task.Wait();
                }

                // Snaps to the full 100 for this file system, even if the callback last reported
                // less.
                Progress = done + 100;
            }
        }

        /// <summary>
        /// Maps the store's done/total counts onto the 100-unit scale set in CheckRepository; a
        /// zero total is ignored so nothing is divided by zero.
        /// </summary>
        private void OnStoreProgress(uint done, uint total)
        {
            if (total > 0)
            {
                // Widening to ulong before multiplying keeps done * 100 from overflowing uint, and
                // multiplying first keeps integer precision. For example, 7 of 9 gives 700 / 9 =
                // 77; Min caps the result when done exceeds total.
                Progress = Math.Min(100UL, (ulong)done * 100 / total);
            }
        }
    }
}
