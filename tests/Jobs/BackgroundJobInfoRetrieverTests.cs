/*
 * Checks the job history query in two settings. The first is a retriever over an in-memory
 * finished-jobs organizer and a Mongo-backed reports store whose database service is never started
 * here. The second is the same query inside a started Core with a live database. With the database
 * out of reach, counting treats stored jobs as none, listing finished jobs throws
 * StorageConnectionException, and a query for running jobs alone must still succeed. The
 * started-Core tests mix stored records with finished, running and queued jobs, then check
 * filtering by kind and status and that pages cover each match once in the unpaged order. Each
 * instance owns a temp configuration folder, deleted in Dispose.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Replay.Common.Contracts.ApplicationId;
using Replay.Common.Implementation.ApplicationId;
using Replay.Common.Ioc;
using Replay.Common.WhiteLabeling;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.Metadata;
using Replay.Core.Contracts.PersistCoreState;
using Replay.Core.Contracts.Storage;
using Replay.Core.Implementation.BackgroundJobs;
using Replay.Core.Implementation.Reporting;
using Replay.Core.Implementation.Storage;
using Replay.Core.Implementation.Storage.UserManagement;
using Replay.Reporting.Contracts;
using Replay.ServiceHost.Contracts.Services;
using Replay.ServiceHost.Implementation.Configuration;
using Xunit;

namespace Replay.Core.Tests.Jobs
{
    /// <summary>
    /// The job history query over the finished jobs in memory and a database that can't be reached, and over the started
    /// Core's jobs and its database.
    /// </summary>
    public class BackgroundJobInfoRetrieverTests : IDisposable
    {
        /// <summary>
        /// Unique per test instance, so runs don't share configuration or database files.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "p2-retriever-" + Guid.NewGuid().ToString("N"));
        private readonly MongoDatabaseStorageService _database;
        private readonly ReportsStorageService _reports;
        private readonly CompletedBackgroundJobsInfoOrganizer _completed;
        private readonly BackgroundJobInfoRetriever _retriever;

        public BackgroundJobInfoRetrieverTests()
        {
            // Every component below reads its configuration from the temp folder.
            var configurationService = new ConfigurationService(_folder);
            var naming = new MongoNamingSupply();
            var controller = new MongoServiceController(configurationService, naming);
            _database = new MongoDatabaseStorageService(configurationService, controller, naming, new MongoUserAccountsManager(configurationService, naming, controller));
            _reports = new ReportsStorageService(_database, new WhiteLabelingService(configurationService), new Services());
            // Jobs added to _completed are the in-memory side the retriever sees; _reports is the
            // stored side.
            _completed = new CompletedBackgroundJobsInfoOrganizer(_reports);
            _retriever = new BackgroundJobInfoRetriever(new ApplicationIdService(configurationService),
                new BackgroundJobsOrganizer(new ActiveBackgroundJobsOrganizer(), _completed), _reports);
        }

        [Fact]
        public void UnreachableDatabaseCountsAsNoStoredJobs()
        {
            // Two finished jobs in memory and nothing readable from storage: the count must be 2,
            // not a failure.
            _completed.Add(Job(JobStatus.Success));
            _completed.Add(Job(JobStatus.Failed));

            var count = _retriever.GetMatchingJobsCount(new BackgroundJobSearchParameters { JobStatusFlags = JobStatusFlags.All });

            Assert.Equal(2, count);
        }

        [Fact]
        public void ListingFinishedJobsReportsTheUnreachableDatabase()
        {
            _completed.Add(Job(JobStatus.Success));

            // ToList forces enumeration, since the failure may surface only when results are read.
            Assert.Throws<StorageConnectionException>(() => _retriever.GetMatchingJobs(new BackgroundJobSearchParameters { JobStatusFlags = JobStatusFlags.Completed }).ToList());
        }

        [Fact]
        public void ActiveJobsOnlyAreAnsweredFromMemory()
        {
            _completed.Add(Job(JobStatus.Success));

            // Running only: the finished job doesn't match, and the call must succeed without the
            // database.
            var jobs = _retriever.GetMatchingJobs(new BackgroundJobSearchParameters { JobStatusFlags = JobStatusFlags.Running });

            Assert.Empty(jobs);
        }

        [Fact]
        public void TheCoresJobsAndAMachinesAreFoundByTheirKindInMemoryAndStored()
        {
            // Runs inside a Core started with a working database; every service is resolved from
            // Container.Current.
            StartedCoreWithDatabase.Run(() =>
            {
                var service = Container.Current.Resolve<IBackgroundJobService>();
                // A record written straight to storage and dated an hour back; the test expects it
                // to count as a Core job in history.
                var stored = new JobInfoRecord { JobId = Guid.NewGuid(), CoreId = Container.Current.Resolve<IApplicationIdService>().CoreId, AgentIds = new List<Guid> { Guid.Empty }, JobStatus = JobStatus.Success, StartTime = DateTime.UtcNow.AddHours(-1) };
                Container.Current.Resolve<IReportsStorageService>().AddRangeAsync(new[] { stored }).Wait();
                // Waited to completion, so it lands among the finished jobs.
                var finished = service.PushJobToStart(PersistCoreState());
                finished.Wait();
                var gate = new ManualResetEventSlim();
                // While the state is WaitForJobsFinish, pushed jobs are held. Running is pushed
                // while held and its Running handler blocks on gate. Toggling to Running releases
                // it, and toggling back holds the next push.
                service.State = BackgroundJosProcessingState.WaitForJobsFinish;
                var running = service.PushJobToStart(PersistCoreState());
                running.Running += (_, __) => gate.Wait();
                service.State = BackgroundJosProcessingState.Running;
                service.State = BackgroundJosProcessingState.WaitForJobsFinish;
                // Pushed while jobs are held, so it stays queued; refreshing an agent's metadata
                // makes it the Agent-kind job the assertions expect.
                var queued = service.PushJobToStart(new RefreshAgentsMetadataJobRequest { AgentIds = { Guid.NewGuid() } });
                // Ids are sorted so the comparisons don't depend on the order the retriever
                // returns jobs in.
                Func<BackgroundJobKindFlags, JobStatusFlags, IEnumerable<Guid>> find = (kinds, statuses) => Container.Current.Resolve<IBackgroundJobInfoRetriever>()
                    .GetMatchingJobs(new BackgroundJobSearchParameters { JobKindFlags = kinds, JobStatusFlags = statuses }).Select(x => x.Id).OrderBy(x => x);

                // Core kind covers the running and finished jobs plus the stored record, but not
                // the agent job.
                Assert.Equal(new[] { running.Id, finished.Id, stored.JobId }.OrderBy(x => x), find(BackgroundJobKindFlags.Core, JobStatusFlags.All));
                Assert.Equal(new[] { queued.Id }, find(BackgroundJobKindFlags.Agent, JobStatusFlags.All));
                Assert.Equal(new[] { running.Id, finished.Id, stored.JobId, queued.Id }.OrderBy(x => x), find(BackgroundJobKindFlags.Agent | BackgroundJobKindFlags.Core, JobStatusFlags.All));
                // Completed leaves out the running job.
                Assert.Equal(new[] { finished.Id, stored.JobId }.OrderBy(x => x), find(BackgroundJobKindFlags.Core, JobStatusFlags.Completed));
                // Cancels the queued job, releases the gate and resumes processing so running can
                // finish before the Core stops.
                queued.Cancel();
                gate.Set();
                service.State = BackgroundJosProcessingState.Running;
                running.Wait();
            });
        }

        [Fact]
        public void PagesOfTheJobSearchGiveEveryMatchingJobOnce()
        {
            StartedCoreWithDatabase.Run(() =>
            {
                var coreId = Container.Current.Resolve<IApplicationIdService>().CoreId;
                // Four stored records, one to four hours old, plus the three finished jobs below
                // make seven completed jobs.
                Container.Current.Resolve<IReportsStorageService>().AddRangeAsync(Enumerable.Range(1, 4).Select(i => new JobInfoRecord { JobId = Guid.NewGuid(), CoreId = coreId, AgentIds = new List<Guid> { Guid.Empty }, JobStatus = JobStatus.Success, StartTime = DateTime.UtcNow.AddHours(-i) }).ToArray()).Wait();
                var service = Container.Current.Resolve<IBackgroundJobService>();
                service.PushJobToStart(PersistCoreState()).Wait();
                service.PushJobToStart(PersistCoreState()).Wait();
                service.PushJobToStart(PersistCoreState()).Wait();
                var retriever = Container.Current.Resolve<IBackgroundJobInfoRetriever>();
                var search = new BackgroundJobSearchParameters { JobStatusFlags = JobStatusFlags.Completed };

                Assert.Equal(7, retriever.GetMatchingJobsCount(search));
                // Pages of size 2 numbered 1 to 4 reach 8 slots; joined, they must equal the
                // unpaged list of 7 in order. That requires each job to appear once and page
                // numbering to start at 1.
                Assert.Equal(retriever.GetMatchingJobs(search).Select(x => x.Id), Enumerable.Range(1, 4).SelectMany(page => retriever.GetMatchingJobs(search, 2, page)).Select(x => x.Id));
            });
        }

        private static PersistCoreStateJobRequest PersistCoreState()
        {
            return new PersistCoreStateJobRequest { PersistCoreStateDataKind = PersistCoreStateDataKinds.RepositoriesUsage };
        }

        /// <summary>
        /// Creation, start and end share one timestamp, so the job is finished the moment it is
        /// made.
        /// </summary>
        private static BackgroundJobInfo Job(JobStatus status)
        {
            var now = DateTime.UtcNow;
            return new BackgroundJobInfo { Id = Guid.NewGuid(), Status = status, CreationTime = now, StartTime = now, EndTime = now, Summary = "job" };
        }

        /// <summary>
        /// The database service is disposed before the folder it uses is deleted.
        /// </summary>
        public void Dispose()
        {
            _database.Dispose();
            if (Directory.Exists(_folder))
            {
                Directory.Delete(_folder, true);
            }
        }

        /// <summary>
        /// Reports no shutdown and no failed services; the reports store receives it as its
        /// services container.
        /// </summary>
        private class Services : IServicesContainer
        {
            public CancellationToken ShutdownCancellationToken
            {
                get { return CancellationToken.None; }
            }

            public event EventHandler ShuttingDown { add { } remove { } }

            public IDictionary<string, Exception> ServicesFailedToInitialize
            {
                // A new dictionary on every read, so nothing added to it is kept.
                get { return new Dictionary<string, Exception>(); }
            }

            public void RetryToStartFailedServices()
            {
            }
        }
    }
}
