/*
 * Checks the checksum job end to end over a temporary .edb file made of zero-filled pages, some of
 * which can be damaged on purpose. WriteDatabase lays out the file, and CreateJob wires the real
 * database checker, reader and checksum checker factories, with fakes for the parent job, volume
 * image, mount, recovery points and events. Each test then calls DetermineAmountOfWorkToDo before
 * Run, so that TotalWork is sized from the file first. Run calls the job's non-public action
 * directly. xUnit makes a new instance per test, so every test gets its own file path, and Dispose
 * deletes that file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Replay.Common.Contracts.Metadata.Exchange;
using Replay.Common.Contracts.Metadata.Storage;
using Replay.Common.Implementation.Utilities.RateCalculation;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.Events;
using Replay.Core.Contracts.Exchange.ChecksumChecks;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Implementation.BackgroundJobs;
using Replay.Core.Implementation.Exchange.ChecksumChecks;
using Replay.Core.Implementation.Exchange.ChecksumChecks.Jobs;
using Xunit;

namespace Replay.Core.Tests.Applications
{
    /// <summary>
    /// The checksum check of one Exchange database of a recovery point, through the program's reader, checkers and
    /// database checker: the .edb file's pages are read from the mounted path and every written page is checked.
    /// </summary>
    public class DatabaseChecksumCheckJobTests : IDisposable
    {
        /// <summary>
        /// Every offset, file size and expected work amount in these tests is a multiple of this
        /// value; ten pages make 327680 bytes.
        /// </summary>
        private const int PageSize = 32768;
        /// <summary>
        /// A fresh name per test instance keeps tests from sharing or overwriting one another's
        /// database file.
        /// </summary>
        private readonly string _edbPath = Path.Combine(Path.GetTempPath(), "p10-" + Guid.NewGuid().ToString("N") + ".edb");

        public void Dispose()
        {
            // Also runs for the missing-file test, which never creates the file; File.Delete does
            // not throw when the file is absent.
            File.Delete(_edbPath);
        }

        /// <summary>
        /// damagedPages are zero-based page indexes into the file. For example, page 3 gets bytes
        /// 98312 to 98367 (3 * 32768 + 8 to + 63) set to 8 to 63, while bytes 0 to 7 of that page
        /// stay zero.
        /// </summary>
        private void WriteDatabase(int pages, params int[] damagedPages)
        {
            var data = new byte[pages * PageSize];
            foreach (var page in damagedPages)
            {
                // A written page whose stored checksum (zero) can't match its data.
                for (var i = 8; i < 64; i++)
                    data[page * PageSize + i] = (byte) i;
            }

            File.WriteAllBytes(_edbPath, data);
        }

        /// <summary>
        /// The fake volume image reports a base image with a 4096-byte allocation unit. The parent
        /// job, mount, recovery points and event generator are inert fakes.
        /// </summary>
        private DatabaseChecksumCheckJob CreateJob(uint maxChecksumMismatches = 100)
        {
            var job = new DatabaseChecksumCheckJob(new DatabaseChecksumCheckJobRequest
            {
                ParentBackgroundJob = new Fake<IParentBackgroundJob>().Object,
                AgentIds = new AgentIdsCollection(new List<Guid> { Guid.NewGuid() }),
                ExchangeDatabaseDisplayName = "Mailbox Database 01",
                ExchangeDatabasePath = _edbPath,
                ExchangeServerVersion = ExchangeServerVersion.Exchange2016,
                MaxParallelChecks = 2,
                MaxChecksumMismatches = maxChecksumMismatches,
                MaxEdbExtentSize = 3,
                MaxParallelReads = 2,
                MaxBuffersCount = 2,
                VolumeImage = new Fake<IVolumeImage>().Returns("get_IsBaseImage", true).Returns("get_VolumeMetadata", new Volume { AllocationUnitSize = 4096 }).Object,
                Mount = new Fake<IVolumeImageReadOnlyMount>().Object
            })
            {
                // Real factories are used here, so the actual reader and checksum checker run over
                // the bytes that WriteDatabase put on disk.
                ExchangeDatabaseCheckerFactory = new ExchangeDatabaseCheckerFactory(new EdbReaderFactory(), new EdbChecksumCheckerFactory()),
                RecoveryPointsProvider = new Fake<IRecoveryPointsProvider>().Object,
                EventGenerator = new Fake<IEventGenerator>().Object,
                RateCalculatorFactory = new RateCalculatorFactory()
            };
            // Initialize must run before the job is sized or run; every test and helper in this
            // class keeps that order.
            job.Initialize();
            return job;
        }

        private static void Run(BackgroundJob job)
        {
            // The action is read through reflection and then invoked directly, so an exception
            // thrown by the job reaches the caller as it is, not wrapped in
            // TargetInvocationException.
            var action = (Action) typeof(BackgroundJob).GetProperty("JobActionInternal", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(job);
            action();
        }

        [Fact]
        public void EveryPageOfAnUndamagedDatabaseIsCheckedAndCounted()
        {
            // No damaged pages, so the whole file counts as work done: 10 * 32768 = 327680 for
            // both TotalWork and Progress.
            WriteDatabase(10);
            var job = CreateJob();

            job.DetermineAmountOfWorkToDo();
            Run(job);

            Assert.Equal((ulong) (10 * PageSize), job.TotalWork);
            Assert.Equal((ulong) (10 * PageSize), job.Progress);
        }

        [Fact]
        public void DamagedPagesFailTheCheckNamingEachPage()
        {
            // File pages 3 and 7 are damaged, so the job reports them as "2" and "6".
            WriteDatabase(10, 3, 7);
            var job = CreateJob();

            job.DetermineAmountOfWorkToDo();
            // The job's failure comes out as an AggregateException, and the checksum failure is
            // its inner exception.
            var error = Assert.Throws<AggregateException>(() => Run(job));

            var failed = Assert.IsType<ChecksumCheckFailedException>(error.InnerException).PageVerificationFailedResultCollection;
            // Shown one less than in the file, with the segment of the page: "2 (0)".
            Assert.Equal(new[] { "2", "6" }, failed.Select(x => x.PageNumber.Split(' ')[0]).Distinct().OrderBy(x => x));
            Assert.Contains("2 (0)", failed.Select(x => x.PageNumber));
            Assert.All(failed, x => Assert.Equal(ExchangeServerVersion.Exchange2016, x.ExchangeServerVersion));
        }

        [Fact]
        public void TheCheckStopsAtTheMostMismatchesToRecord()
        {
            // Eight damaged pages (2 to 9) against a limit of 3, so exactly three mismatches are
            // recorded before the check stops.
            WriteDatabase(12, 2, 3, 4, 5, 6, 7, 8, 9);
            var job = CreateJob(maxChecksumMismatches: 3);

            job.DetermineAmountOfWorkToDo();
            var error = Assert.Throws<AggregateException>(() => Run(job));

            Assert.Equal(3, Assert.IsType<ChecksumCheckFailedException>(error.InnerException).PageVerificationFailedResultCollection.Count);
        }

        [Fact]
        public void ACanceledCheckEndsCanceledWithoutReportingCorruption()
        {
            WriteDatabase(10, 3);
            var job = CreateJob();
            job.DetermineAmountOfWorkToDo();

            // Cancel comes before Run, so the job ends canceled even though page 3 is damaged.
            // IsAssignableFrom also accepts subclasses of OperationCanceledException.
            job.Cancel();
            var error = Assert.Throws<AggregateException>(() => Run(job));

            Assert.IsAssignableFrom<OperationCanceledException>(error.InnerException);
        }

        [Fact]
        public void AMissingDatabaseFileFailsSizingTheWork()
        {
            // No file was written, so the failure already happens when the job sizes the work,
            // before any run.
            Assert.Throws<FileNotFoundException>(() => CreateJob().DetermineAmountOfWorkToDo());
        }

        [Fact]
        public void AFileThatIsNotWholePagesIsCorrupted()
        {
            // 3 * 32768 + 100 = 98404 bytes, which is not a whole number of pages.
            File.WriteAllBytes(_edbPath, new byte[3 * PageSize + 100]);

            Assert.Throws<InvalidDataException>(() => CreateJob().DetermineAmountOfWorkToDo());
        }
    }
}
