/*
 * Runs the nightly deferred delete job inside a started Core on one fake repository and checks how
 * it handles one queued file version. The repository's cleaner hands over a single version, whose
 * index, version and custom metadata file ids pass through a real deletion queue persisted to a
 * temporary file. The recovery point file system's fake records each file it deletes. The index
 * reader each test supplies decides the outcome: an empty index lets the child job delete
 * everything, while an unreadable index fails the parent job and leaves entries queued.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Replay.Common.Containers.Implementation.Collections;
using Replay.Common.Ioc;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.Buffers;
using Replay.Core.Contracts.DedupeVolumeManager;
using Replay.Core.Contracts.DeferredDelete;
using Replay.Core.Implementation.DeferredDelete.Contracts;
using Replay.Core.Implementation.DeferredDelete.Implementation;
using Replay.Core.Implementation.RecoveryPoints;
using Replay.Core.Implementation.Repositories;
using Replay.Core.Implementation.Repositories.FileAbstraction;
using Replay.Core.Implementation.Repositories.FileAbstraction.DataContracts;
using Replay.Core.Implementation.Repositories.FileAbstraction.Indexes;
using Replay.Reporting.Contracts;
using Xunit;

namespace Replay.Core.Tests.Repositories
{
    public class NightlyDeferredDeleteJobTests
    {
        [Fact]
        public void TheNightlyDeferredDeleteDeletesAQueuedFileVersionThroughItsChildJob()
        {
            // The index holds no zero records, so nothing more needs to be done with it before
            // deleting.
            var reader = new Fake<IFileVersionIndexReader>().Returns("GetIndexRecordsWithZeroes", new ulong[0]);
            RunNightlyDeferredDelete(_ => reader.Object, (job, file, buffers, deleted, deletionQueue, versionsTaken) =>
            {
                // Wait returns only after the parent job and its child have finished.
                job.Wait();

                Assert.Equal(JobStatus.Succeeded, job.Status);
                Assert.Contains("Detach", file.Calls);
                // The index file 9 is deleted first, then the version 7, then the custom metadata
                // 8, and the queue ends up empty.
                Assert.Equal(new[] { 9UL, 7UL, 8UL }, deleted);
                Assert.Equal(0, deletionQueue.Count);
                // The zero buffer is retained once and released once, in that order.
                Assert.Equal(new[] { "RetainZeroBuffer", "ReleaseZeroBuffer" }, buffers.Calls.FindAll(c => c.EndsWith("ZeroBuffer")));
            });
        }

        [Fact]
        public void AnIndexThatCannotBeReadFailsTheNightlyDeferredDeleteAndKeepsTheVersionsOtherFilesQueued()
        {
            // Opening the index throws, so the child job fails before it deletes any file.
            RunNightlyDeferredDelete(_ => { throw new IOException("index unreadable"); }, (job, file, buffers, deleted, deletionQueue, versionsTaken) =>
            {
                // The job's failure surfaces from Wait as an AggregateException.
                Assert.Throws<AggregateException>(() => job.Wait());

                Assert.Equal(JobStatus.Failed, job.Status);
                // The cleaner is asked only once, because the job stops instead of taking another
                // version.
                Assert.Equal(1, versionsTaken());
                // Two entries remain in the deletion queue after the failure.
                Assert.Equal(2, deletionQueue.Count);
            });
        }

        /// <summary>
        /// Starts the started Core's nightly deferred delete on a repository whose cleaner hands out one file version
        /// (number 7, index 9, custom metadata 8) and then says its queue is empty.
        /// </summary>
        private static void RunNightlyDeferredDelete(Func<object[], object> openIndex,
            Action<IParentBackgroundJob, Fake<IFileInternal>, Fake<IBufferService>, List<ulong>, RpfsFilesDeletionQueue, Func<int>> check)
        {
            // Each run gets a fresh queue file, which is deleted once the Core has stopped.
            var queuePath = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".queue");
            StartedCore.Run(() =>
            {
                // The queue is opened with format version 2.0 and disposed before its file is
                // deleted below.
                using (var deletionQueue = new RpfsFilesDeletionQueue(new FilePersistentQueueStorage(queuePath), new Version(2, 0)))
                {
                    var file = new Fake<IFileInternal>();
                    var version = new Fake<IFileVersionInternal>()
                        .Returns("get_Number", 7UL)
                        .Returns("get_Specification", new FileVersionSpecification { IndexRpfsFileId = 9, CustomMetadataRpfsFileId = 8 })
                        .Returns("get_File", file.Object).Object;
                    var taken = 0;
                    // The first TryTake call puts the version in the out argument and returns
                    // true; each later call puts null there and returns false. The counter keeps
                    // rising, so taken equals the number of calls: 1 after one call, 2 after two.
                    var cleaner = new Fake<IRepositoryCleaner>().On("TryTake", args =>
                    {
                        args[0] = taken++ == 0 ? version : null;
                        return taken == 1;
                    });
                    var deleted = new List<ulong>();
                    var fileSystem = new Fake<IRecoveryPointFileSystem>().On("DeleteFile", args => { deleted.Add((ulong)args[0]); return null; });
                    var buffers = new Fake<IBufferService>();
                    // The repository fake answers each member the job reaches with the objects set
                    // up above.
                    var repository = RepositoryJobsTests.Repository<IDvmRepositoryInternal>(Guid.NewGuid(), "Repository1", fake => fake
                        .Returns("GetDeferredDeleteStatistics", new DeferredDeleteStatistics())
                        .Returns("get_Cleaner", cleaner.Object)
                        .Returns("get_BufferService", buffers.Object)
                        .Returns("get_DeletionQueue", deletionQueue)
                        .Returns("get_Volume", new Fake<IDedupeVolume>().Returns("get_RecoveryPointFileSystem", fileSystem.Object).Object)
                        .Returns("get_FileVersionIndexManager", new Fake<IFileVersionIndexManager>().On("OpenIndexForRead", openIndex).Object));
                    // The repository must be in storage before the job is built, because the
                    // request names it only by id.
                    Container.Current.Resolve<IRepositoriesStorage>().AddRange(new[] { repository });
                    var job = (IParentBackgroundJob)Container.Current.Resolve<IBackgroundJobInstanceBuilder>()
                        .CreateJob(new NightlyDeferredDeleteJobRequest { RepositoryId = repository.Id, MaxJobDurationTime = TimeSpan.FromHours(1) });

                    job.StartJob();
                    // Each check waits on the job itself. taken is read through a delegate, so the
                    // check sees the value at the moment it asks, not at the moment of this call.
                    check(job, file, buffers, deleted, deletionQueue, () => taken);
                }
            });
            System.IO.File.Delete(queuePath);
        }
    }
}
