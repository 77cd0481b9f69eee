/*
 * Runs the mountability check job with a faked checker factory that always hands back one shared
 * fake checker. Through that checker, a test can capture the open request, make opening fail, or
 * see that opening never happened. CreateJob can also put a ProcessingError on the request, which
 * the job rethrows instead of opening the database.
 */
using System;
using System.Reflection;
using Replay.Common.Contracts.Metadata.Exchange;
using Replay.Common.Implementation.Utilities.RateCalculation;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.Exchange.MountabilityChecks;
using Replay.Core.Contracts.MailboxRestore;
using Replay.Core.Implementation.BackgroundJobs;
using Replay.Core.Implementation.Exchange.MountabilityChecks;
using Replay.Core.Implementation.Exchange.MountabilityChecks.Jobs;
using Xunit;

namespace Replay.Core.Tests.Applications
{
    /// <summary>
    /// The mountability check of one Exchange database of a recovery point: the database is opened (without an
    /// event) through the mailbox restore, and one that can't be opened fails the check.
    /// </summary>
    public class DatabaseMountabilityCheckJobTests
    {
        /// <summary>
        /// Shared by CreateJob and the tests, so callbacks set with On apply to the very checker
        /// that the factory returns to the job.
        /// </summary>
        private readonly Fake<IExchangeMountChecker> _checker = new Fake<IExchangeMountChecker>();

        /// <summary>
        /// With processingError left null, the job takes the normal path and opens the database.
        /// </summary>
        private DatabaseMountabilityCheckJob CreateJob(Exception processingError = null)
        {
            var job = new DatabaseMountabilityCheckJob(new DatabaseMountabilityCheckJobRequest
            {
                ParentBackgroundJob = new Fake<IParentBackgroundJob>().Object,
                DatabaseDisplayName = "Mailbox Database 01",
                DatabasePath = @"D:\Exchange\db01.edb",
                ExchangeServerVersion = ExchangeServerVersion.Exchange2016,
                ProcessingError = processingError
            })
            {
                ExchangeMountCheckerFactory = new Fake<IExchangeMountCheckerFactory>().Returns("Create", _checker.Object).Object,
                RateCalculatorFactory = new RateCalculatorFactory()
            };
            job.Initialize();
            return job;
        }

        private static void Run(BackgroundJob job)
        {
            var action = (Action)typeof(BackgroundJob).GetProperty("JobActionInternal", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(job);
            action();
        }

        [Fact]
        public void TheDatabaseIsOpenedWithoutAnOpenedEvent()
        {
            OpenExchangeDatabaseRequest opened = null;
            // The callback stores the request that the job built and returns null as the call's
            // result.
            _checker.On("CheckMailstore", args => { opened = (OpenExchangeDatabaseRequest)args[0]; return null; });

            Run(CreateJob());

            Assert.Equal(@"D:\Exchange\db01.edb", opened.DatabaseFilePath);
            Assert.Equal(ExchangeServerVersion.Exchange2016, opened.ExchangeVersion);
            Assert.True(opened.HideDatabaseOpenedEvent);
        }

        [Fact]
        public void ADatabaseThatCanNotBeOpenedFailsTheCheckNamingIt()
        {
            // Whatever the checker throws, the job reports a MountabilityCheckFailedException
            // whose message contains the database display name.
            _checker.On("CheckMailstore", _ => { throw new InvalidOperationException("JET_errDatabaseDirtyShutdown"); });

            var error = Assert.Throws<MountabilityCheckFailedException>(() => Run(CreateJob()));
            Assert.Contains("Mailbox Database 01", error.Message);
        }

        [Fact]
        public void AnErrorFoundWhileBuildingTheRequestFailsTheCheckWithoutOpening()
        {
            var processingError = new InvalidOperationException("The logs volume is not in the recovery point.");

            // The stored error itself is thrown (Assert.Same), not a wrapper or a new exception.
            var error = Assert.Throws<InvalidOperationException>(() => Run(CreateJob(processingError)));
            Assert.Same(processingError, error);
            // Calls lists the names of the methods called on the fake, so an absent
            // "CheckMailstore" means no open was tried.
            Assert.DoesNotContain("CheckMailstore", _checker.Calls);
        }
    }
}
