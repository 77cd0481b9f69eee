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

namespace Replay.Core.Tests.P3
{
    public class NightlyDeferredDeleteJobTests
    {
        [Fact]
        public void TheNightlyDeferredDeleteDeletesAQueuedFileVersionThroughItsChildJob()
        {
            var queuePath = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".queue");
            StartedCore.Run(() =>
            {
                using (var deletionQueue = new RpfsFilesDeletionQueue(new FilePersistentQueueStorage(queuePath), new Version(2, 0)))
                {
                    var file = new Fake<IFileInternal>();
                    var version = new Fake<IFileVersionInternal>()
                        .Returns("get_Number", 7UL)
                        .Returns("get_Specification", new FileVersionSpecification { IndexRpfsFileId = 9, CustomMetadataRpfsFileId = 8 })
                        .Returns("get_File", file.Object).Object;
                    var taken = false;
                    var cleaner = new Fake<IRepositoryCleaner>().On("TryTake", args =>
                    {
                        args[0] = taken ? null : version;
                        return !taken && (taken = true);
                    });
                    var deleted = new List<ulong>();
                    var fileSystem = new Fake<IRecoveryPointFileSystem>().On("DeleteFile", args => { deleted.Add((ulong)args[0]); return null; });
                    var reader = new Fake<IFileVersionIndexReader>().Returns("GetIndexRecordsWithZeroes", new ulong[0]);
                    var buffers = new Fake<IBufferService>();
                    var repository = RepositoryJobsTests.Repository<IDvmRepositoryInternal>(Guid.NewGuid(), "Repository1", fake => fake
                        .Returns("GetDeferredDeleteStatistics", new DeferredDeleteStatistics())
                        .Returns("get_Cleaner", cleaner.Object)
                        .Returns("get_BufferService", buffers.Object)
                        .Returns("get_DeletionQueue", deletionQueue)
                        .Returns("get_Volume", new Fake<IDedupeVolume>().Returns("get_RecoveryPointFileSystem", fileSystem.Object).Object)
                        .Returns("get_FileVersionIndexManager", new Fake<IFileVersionIndexManager>().Returns("OpenIndexForRead", reader.Object).Object));
                    Container.Current.Resolve<IRepositoriesStorage>().AddRange(new[] { repository });
                    var job = (IParentBackgroundJob)Container.Current.Resolve<IBackgroundJobInstanceBuilder>()
                        .CreateJob(new NightlyDeferredDeleteJobRequest { RepositoryId = repository.Id, MaxJobDurationTime = TimeSpan.FromHours(1) });

                    job.StartJob();
                    job.Wait();

                    Assert.Equal(JobStatus.Succeeded, job.Status);
                    Assert.Contains("Detach", file.Calls);
                    Assert.Equal(new[] { 9UL, 7UL, 8UL }, deleted);
                    Assert.Equal(0, deletionQueue.Count);
                    Assert.Equal(new[] { "RetainZeroBuffer", "ReleaseZeroBuffer" }, buffers.Calls.FindAll(c => c.EndsWith("ZeroBuffer")));
                }
            });
            System.IO.File.Delete(queuePath);
        }
    }
}
