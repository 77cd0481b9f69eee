using System;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.DeferredDelete;
using Replay.Core.Contracts.Repositories;
using Replay.Core.Contracts.Utilities;
using Replay.Core.Implementation.BackgroundJobs;
using Replay.Core.Implementation.DeferredDelete.Contracts;
using Replay.Core.Implementation.DeferredDelete.Contracts.Localization;
using Replay.Core.Implementation.RecoveryPoints;
using Replay.Core.Implementation.Repositories;

namespace Replay.Core.Implementation.DeferredDelete.Implementation
{
    /// <summary>
    /// One step of the nightly deferred delete: deletes the file version taken from the repository cleaner (a null
    /// version only drains the persistent queue) with the RPFS files delete helper that IndexFileDeleteJob uses.
    /// </summary>
    [BackgroundJobStaticInfo(BackgroundJobType.IndexFileDelete, IsCancelable = true, JobProgressUnitName = "none", JobKind = BackgroundJobKind.Auxiliary)]
    public class ChildIndexFileDeleteJob : ChildBackgroundJob, IChildBackgroundJob
    {
        public ChildIndexFileDeleteJob(ChildIndexFileDeleteJobRequest request)
            : base(request)
        {
        }

        [ExternalDependency]
        public IRepositoriesProvider RepositoriesProvider { get; set; }

        [ExternalDependency]
        public IDvmRepositoryService RepositoryService { get; set; }

        [ExternalDependency]
        public IFileVersionDeleteHelperFactory FileVersionDeleteHelperFactory { get; set; }

        public new ChildIndexFileDeleteJobRequest Request
        {
            get { return (ChildIndexFileDeleteJobRequest)base.Request; }
        }

        protected override Action JobActionInternal
        {
            get { return DeleteFileVersion; }
        }

        protected override void InitializeJobInternal()
        {
            Summary = DeferredDeleteLocalization.DeletingIndexRpfsFile;
        }

        private void DeleteFileVersion()
        {
            var repository = (IDvmRepositoryInternal)RepositoriesProvider.AllRepositories[Request.RepositoryId];
            try
            {
                // A failed file is rethrown by the helper and fails this job and the nightly job.
                var helper = new RpfsFilesDeleteHelper(repository, RepositoryService.ReadConfiguration().FlushDeleteIndexInterval, CancellationToken,
                                                       delegate { }, delegate { }, FileVersionDeleteHelperFactory.Create(repository));
                var version = Request.FileVersion as IFileVersionInternal;
                if (version != null)
                {
                    helper.PutFileVersionInQueue(version);
                }

                helper.RemoveRpfsFilesFromQueue();
            }
            finally
            {
                // The nightly deferred delete job retains the zero buffer for each child it starts.
                repository.BufferService.ReleaseZeroBuffer();
            }
        }
    }
}
