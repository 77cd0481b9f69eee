/*
 * Rebuilds the deduplication cache of one DVM repository as a background job that cannot be
 * canceled. Initialization looks the repository up and sets the summary. The action then starts
 * the repository's recalculation, feeds its percent progress into the job's Progress and blocks
 * until it finishes.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.Repositories;
using Replay.Core.Contracts.Utilities;
using Replay.Core.Implementation.BackgroundJobs;
using Replay.Core.Implementation.RecoveryPoints;
using Replay.Core.Implementation.Repositories.FileAbstraction;
using Replay.Localization.Base.Contracts;

namespace Replay.Core.Implementation.Repositories.Jobs {
    [BackgroundJobStaticInfo(BackgroundJobType.RecalculateCache, IsCancelable = false, JobProgressUnitName = "percent")]
    [SuppressMessage("Microsoft.Design", "CA1063:ImplementIDisposableCorrectly", Justification = "is correct")]
    public sealed class RecalculateDeduplicationCacheJob : ChildBackgroundJob, IRecalculateDeduplicationCacheJob {
        private IRepository _checkedRepository;

        public RecalculateDeduplicationCacheJob(RecalculateDeduplicationCacheRequest request) : base(request) { }
        public new RecalculateDeduplicationCacheRequest Request => (RecalculateDeduplicationCacheRequest)base.Request;

        [ExternalDependency]
        public IRepositoriesProvider RepositoriesProvider { get; set; }

        protected override Action JobActionInternal => CheckRepositoryTask;

        protected override void InitializeJobInternal() {
            // Looked up once here and kept for the action, which relies on this having run first.
            // The summary falls back to the repository id when the lookup gives null.
            _checkedRepository = RepositoriesProvider.DvmRepositories[Request.RepositoryId];

            Summary =
                SafeFormatter.Format(
                    RepositoriesLocalization.Culture, RepositoriesLocalization.RecalculateDeduplicationCacheSummary,
                    _checkedRepository != null ? _checkedRepository.Name : Request.RepositoryId.ToString());
        }

        private void CheckRepositoryTask() {
            // A null or non-internal repository fails the is test, and the job then finishes
            // without doing anything.
            if (_checkedRepository is IDvmRepositoryInternal) {
                RecalculateCacheRepository();
            }
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "That is correct")]
        [SuppressMessage(
            "Microsoft.Naming", "CA2204:Literals should be spelled correctly", MessageId = "filesystem",
            Justification = "it is")]
        private void RecalculateCacheRepository() {
            var dvmRepository = (IDvmRepositoryInternal)_checkedRepository;
            // Reported progress is truncated to a whole number, so 42.7 becomes 42; a TotalWork of
            // 100 makes it a percent.
            Action<object, double> callback = (state, progress) => Progress = (ulong)progress;

            Logger.Info("Starting recalculate deduplication cache repository job {0} for repository '{1}'", Id, dvmRepository.Name);
            Phase = RepositoriesLocalization.RecalculatingDeduplicationCache;

            TotalWork = 100;
            Progress = 0;
            
            // Wait blocks the job thread until the recalculation ends, and exceptions from it
            // propagate; the using disposes the returned object afterwards.
            using (var t = dvmRepository.StartRecalculateDeduplicationCache(callback, null)) {
                t.Wait();
            }
            
            Logger.Info("Recalculate deduplication cache repository job '{0}' has been finished", Id);
            
        }
    }
}
