/*
 * Tests RepositoriesNightlyJobsService by capturing the NightlyJobDescriptor it passes to
 * RegisterNightlyJob during Initialize, then calling the descriptor's delegates directly.
 * Initialize must run before nightlyJob is read. The settings go in through ConfigurationSetter
 * before NightlyJobMethod runs, so the pushed requests carry the configured cap. Background jobs
 * are faked so that each pushed request is recorded and answered with a job whose id is known.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Replay.Core.Contracts.Repositories;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.DeferredDelete;
using Replay.Core.Contracts.NightlyJobs;
using Replay.Core.Implementation.Repositories;
using Replay.ServiceHost.Implementation.Configuration;
using Xunit;

namespace Replay.Core.Tests.Repositories
{
    /// <summary>
    /// The nightly deferred delete: one time-capped job for each DVM repository that is not in error.
    /// </summary>
    public class RepositoriesNightlyJobsServiceTests
    {
        [Fact]
        public void EachHealthyDvmRepositoryGetsADeferredDeleteJobCappedByTheSettings()
        {
            var healthy = RepositoriesStorageTests.DvmRepository(Guid.NewGuid(), "Repository1");
            var broken = RepositoriesStorageTests.DvmRepository(Guid.NewGuid(), "Repository2", RepositoryStatus.Error);
            using (var storage = new RepositoriesStorage())
            {
                storage.Add(healthy);
                storage.Add(broken);
                NightlyJobDescriptor nightlyJob = null;
                // The handler keeps the descriptor passed as the first argument; nightlyJob stays
                // null until Initialize runs.
                var nightlyJobs = new Fake<INightlyJobsService>().On("RegisterNightlyJob", args => { nightlyJob = (NightlyJobDescriptor)args[0]; return null; });
                var requests = new List<NightlyDeferredDeleteJobRequest>();
                var jobId = Guid.NewGuid();
                // Each pushed request is recorded and answered with a job reporting jobId, which
                // lets the returned ids be compared.
                var jobs = new Fake<IBackgroundJobService>().On("PushJobToStart", args =>
                {
                    requests.Add((NightlyDeferredDeleteJobRequest)args[0]);
                    return new Fake<IBackgroundJob>().Returns("get_Id", jobId).Object;
                });
                // A fresh directory under the temp path for each run keeps settings from another
                // run out of this configuration.
                var configuration = new ConfigurationService(Path.Combine(Path.GetTempPath(), "p3-nightly-delete-" + Guid.NewGuid().ToString("N")));
                var service = new RepositoriesNightlyJobsService(configuration, nightlyJobs.Object, storage, jobs.Object);
                service.Initialize();
                // Sets a 2 h cap with Guid.Empty as the second argument, where the refusing test
                // below passes a new Guid.
                nightlyJob.ConfigurationSetter(NightlyJobId.DeferredDelete, Guid.Empty, new NightlyDeferredDeleteSettings { MaxJobDurationTime = TimeSpan.FromHours(2) });

                // ToList enumerates the whole returned sequence before the assertions; the second
                // and third arguments are a new Guid and an empty list.
                var started = nightlyJob.NightlyJobMethod(CancellationToken.None, Guid.NewGuid(), new List<Guid>()).ToList();

                // Only the healthy repository gets a job, since the Error one is skipped, so
                // exactly one id comes back and the single request carries that repository's id
                // and the 2 h cap.
                Assert.Equal(new[] { jobId }, started);
                var request = Assert.Single(requests);
                Assert.Equal(healthy.Id, request.RepositoryId);
                Assert.Equal(TimeSpan.FromHours(2), request.MaxJobDurationTime);
            }
        }

        [Fact]
        public void SettingsOfOneAgentAreRefused()
        {
            NightlyJobDescriptor nightlyJob = null;
            var nightlyJobs = new Fake<INightlyJobsService>().On("RegisterNightlyJob", args => { nightlyJob = (NightlyJobDescriptor)args[0]; return null; });
            var configuration = new ConfigurationService(Path.Combine(Path.GetTempPath(), "p3-nightly-delete-" + Guid.NewGuid().ToString("N")));
            // Storage is empty and the job service is a bare fake, since only the registered
            // getter is exercised.
            new RepositoriesNightlyJobsService(configuration, nightlyJobs.Object, new RepositoriesStorage(), new Fake<IBackgroundJobService>().Object).Initialize();

            Assert.Throws<InvalidOperationException>(() => nightlyJob.ConfigurationGetter(NightlyJobId.DeferredDelete, Guid.NewGuid()));
        }
    }
}
