/*
 * Runs the mailbox restore jobs against a faked IMailboxRestoreService: opening a database,
 * polling a search, and a restore that reports an error. Prepare sets the rate calculator and
 * calls Initialize, and Run invokes the job's non-public action. The later tests build a real
 * MailboxRestoreService, with a ConfigurationService rooted in a temp folder, to check how
 * StartRestore validates a request before it hands a job to the background job service.
 */
using System;
using System.IO;
using System.Reflection;
using System.Threading;
using MailboxRestore.Contracts.Exchange;
using MailboxRestore.Contracts.Settings;
using Replay.Common.Contracts.Utilities.StatusWriter;
using Replay.Common.Contracts.WmiApi;
using Replay.Common.Implementation.Utilities.RateCalculation;
using Replay.Common.WhiteLabeling.Contracts;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.Events;
using Replay.Core.Contracts.MailboxRestore;
using Replay.Core.Contracts.MailboxRestore.Restore;
using Replay.Core.Contracts.MailboxRestore.Search;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Implementation.BackgroundJobs;
using Replay.Core.Implementation.MailboxRestore;
using Replay.Localization.Base.Contracts;
using Replay.Reporting.Contracts;
using Replay.ServiceHost.Implementation.Configuration;
using Xunit;

namespace Replay.Core.Tests.Applications
{
    /// <summary>
    /// The mailbox restore jobs (open an Exchange database, search it, restore from it) and the checks of a
    /// restore request.
    /// </summary>
    public class MailboxRestoreJobsTests : IDisposable
    {
        /// <summary>
        /// Root for the ConfigurationService of CreateService; Dispose removes it if it was
        /// created.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "p10-mailbox-restore-" + Guid.NewGuid().ToString("N"));
        private readonly Fake<IMailboxRestoreService> _service = new Fake<IMailboxRestoreService>();
        /// <summary>
        /// The search and restore requests refer to this Id, and the jobs find it through
        /// GetOpenDatabases.
        /// </summary>
        private readonly MrDatabase _database = new MrDatabase { Id = Guid.NewGuid(), DisplayName = "Mailbox Database 01" };

        public void Dispose()
        {
            if (Directory.Exists(_folder))
            {
                Directory.Delete(_folder, true);
            }
        }

        private static void Run(BackgroundJob job)
        {
            var action = (Action)typeof(BackgroundJob)
                .GetProperty("JobActionInternal", BindingFlags.Instance | BindingFlags.NonPublic)
                .GetValue(job);
            action();
        }

        /// <summary>
        /// RateCalculatorFactory must be set before Initialize. The job comes back with its own
        /// type so tests can read its properties.
        /// </summary>
        private T Prepare<T>(T job)
            where T : BackgroundJob
        {
            job.RateCalculatorFactory = new RateCalculatorFactory();
            job.Initialize();
            return job;
        }

        [Fact]
        public void OpeningADatabaseFileHandsTheRequestToTheServiceWithoutTimeout()
        {
            var request = new OpenExchangeDatabaseRequest { DatabaseFilePath = @"D:\Exchange\db01.edb" };
            object[] openArgs = null;
            // Keeps the whole argument array so both the request and the timeout can be checked.
            _service.On("OpenDatabase", args => { openArgs = args; return _database; });
            var job = Prepare(new MrOpenExchangeDatabaseJob(request) { MailboxRestoreService = _service.Object });

            Run(job);

            Assert.Same(request, openArgs[0]);
            // Opening through this job has no time limit, unlike the mountability checker, which
            // passes the configured timeout.
            Assert.Equal(Timeout.InfiniteTimeSpan, openArgs[2]);
        }

        [Fact]
        public void ASearchPollsItsStatusUntilDone()
        {
            // The first poll returns 50 of 200 items and is not done, the second is done. A third
            // poll would throw IndexOutOfRangeException, so the count of 2 also shows that polling
            // stopped.
            var statuses = new[] { new MrSearchStatus { ProcessedItemsCount = 50, TotalItemsCount = 200 }, new MrSearchStatus { IsDone = true } };
            var polls = 0;
            _service.Returns("GetOpenDatabases", new MrDatabaseCollection { _database });
            _service.On("GetSearchStatus", args => statuses[polls++]);
            var request = new MrSearchJobRequest { DatabaseId = _database.Id, SearchParameters = new MrSearchParameters { SearchQuery = "invoice" } };
            var job = Prepare(new MrSearchJob(request) { MailboxRestoreService = _service.Object });

            Run(job);

            Assert.Equal(2, polls);
            // Progress ends at 100 once the search is done.
            Assert.Equal(100UL, job.Progress);
        }

        [Fact]
        public void ASearchInADatabaseThatIsNotOpenFailsToStart()
        {
            _service.Returns("GetOpenDatabases", new MrDatabaseCollection { _database });
            // A new Guid that matches no open database, so Initialize throws. The job is built
            // without Prepare so that the throw happens inside the assertion.
            var request = new MrSearchJobRequest { DatabaseId = Guid.NewGuid(), SearchParameters = new MrSearchParameters { SearchQuery = "invoice" } };
            var job = new MrSearchJob(request) { MailboxRestoreService = _service.Object, RateCalculatorFactory = new RateCalculatorFactory() };

            Assert.Throws<InvalidOperationException>(() => job.Initialize());
        }

        [Fact]
        public void ARestoreThatEndsWithAnErrorFailsTheJob()
        {
            _service.Returns("GetOpenDatabases", new MrDatabaseCollection { _database });
            // The restore finishes with an ErrorMessage. Run does not throw; instead the job ends
            // Failed with progress at 100.
            _service.Returns("PerformRestore", new MrRestoreStatus { IsFinished = true, ErrorMessage = "The mailbox 'jdoe' could not be opened." });
            var request = new MrRestoreJobRequest { ObjectsToRestore = new ObjectToRestoreCollection { new ObjectToRestore { DatabaseId = _database.Id } } };
            var job = Prepare(new MrRestoreJob(request) { MailboxRestoreService = _service.Object });

            Run(job);

            Assert.Equal(JobStatus.Failed, job.Status);
            Assert.Equal(100UL, job.Progress);
        }

        /// <summary>
        /// The jobs fake records whether StartRestore went on to PushJobToStart. All other
        /// dependencies are inert fakes.
        /// </summary>
        private MailboxRestoreService CreateService(Fake<IBackgroundJobService> jobs)
        {
            return new MailboxRestoreService(
                new ConfigurationService(_folder),
                new Fake<IRecoveryPointsProvider>().Object,
                new Fake<IDatabaseMountService>().Object,
                new Fake<IEventGenerator>().Object,
                jobs.Object,
                new Fake<IDatabaseFactory>().Object,
                new Fake<IStatusWriterFactory>().Object,
                new Fake<IMrSettings>().Object,
                new Fake<ILocalizationService>().Object,
                new Fake<IWhiteLabelingService>().Object,
                new Fake<IWmiWrapperFactory>().Object);
        }

        /// <summary>
        /// A request that is valid apart from the PST file passed in: a named profile, PST
        /// destination and one object to restore.
        /// </summary>
        private static MrRestoreJobRequest PstRestore(PstFile primary)
        {
            return new MrRestoreJobRequest
            {
                Profile = new MapiProfile { Name = "Outlook" },
                RestoreDestination = RestoreDestination.Pst,
                PrimaryPstFile = primary,
                ObjectsToRestore = new ObjectToRestoreCollection { new ObjectToRestore { DatabaseId = Guid.NewGuid() } }
            };
        }

        [Fact]
        public void ARestoreIntoAPstFileIsStartedOnlyForAUsablePstFile()
        {
            var jobs = new Fake<IBackgroundJobService>();
            var service = CreateService(jobs);

            // An existing PST with an empty Id is refused, and so is a new PST whose path is only
            // whitespace. Neither pushes a job.
            Assert.Throws<ArgumentException>(() => service.StartRestore(PstRestore(new PstFile { Exists = true, Id = Guid.Empty })));
            Assert.Throws<ArgumentException>(() => service.StartRestore(PstRestore(new PstFile { Exists = false, FilePath = " " })));
            Assert.DoesNotContain("PushJobToStart", jobs.Calls);

            // A new PST with a real path is accepted and handed on as a job.
            service.StartRestore(PstRestore(new PstFile { Exists = false, FilePath = @"C:\Restore\jdoe.pst" }));
            Assert.Contains("PushJobToStart", jobs.Calls);
        }

        [Fact]
        public void ARestoreWithoutAMapiProfileIsRefused()
        {
            var jobs = new Fake<IBackgroundJobService>();
            var request = PstRestore(new PstFile { Exists = false, FilePath = @"C:\Restore\jdoe.pst" });
            // With the profile set to null, StartRestore refuses the request before any job is
            // pushed.
            request.Profile = null;

            Assert.Throws<ArgumentException>(() => CreateService(jobs).StartRestore(request));
            Assert.DoesNotContain("PushJobToStart", jobs.Calls);
        }
    }
}
