/*
 * Seeds a started Core's database with event, job and core-state records, some 400 days old and
 * some current, then runs DeleteExpiredRecords. Once Eventually sees the expected counts, it
 * checks that only this Core's old records are gone. An old event that belongs to another Core id
 * must survive, because retention here is limited to the records of this Core.
 */
using System;
using System.Linq;
using Replay.Common.Contracts.ApplicationId;
using Replay.Common.Ioc;
using Replay.Core.Implementation.Events;
using Replay.Core.Implementation.PersistCoreState;
using Replay.Core.Implementation.Reporting;
using Replay.Core.Implementation.Storage;
using Xunit;

namespace Replay.Core.Tests.Jobs
{
    /// <summary>
    /// The database's retention period in the started Core: what is older than it is removed from its database.
    /// </summary>
    public class DatabaseRetentionTests
    {
        [Fact]
        public void OnlyTheRecordsOfThisCoreOlderThanTheRetentionPeriodAreRemoved()
        {
            StartedCoreWithDatabase.Run(() =>
            {
                var coreId = Container.Current.Resolve<IApplicationIdService>().CoreId;
                // The test relies on 400 days lying past the configured retention period. If it
                // did not, nothing would be removed and the expected counts would never be
                // reached.
                var old = DateTime.UtcNow.AddDays(-400);
                var events = Container.Current.Resolve<IEventsStorageService>();
                var jobs = Container.Current.Resolve<IReportsStorageService>();
                var states = Container.Current.Resolve<ICoreStateStorageService>();
                // There are three events: this Core's old one, which should go, another Core's old
                // one, which should stay, and this Core's current one, which should stay. That
                // leaves 2.
                events.AddRangeAsync(new[]
                {
                    new EventRecord { Id = Guid.NewGuid(), CoreId = coreId, UtcTimestamp = old },
                    new EventRecord { Id = Guid.NewGuid(), CoreId = Guid.NewGuid(), UtcTimestamp = old },
                    new EventRecord { Id = Guid.NewGuid(), CoreId = coreId, UtcTimestamp = DateTime.UtcNow }
                }).Wait();
                // Each Wait blocks until the insert completes, so every seeded record is stored
                // before DeleteExpiredRecords runs.
                jobs.AddRangeAsync(new[] { new JobInfoRecord { JobId = Guid.NewGuid(), CoreId = coreId, EndTime = old }, new JobInfoRecord { JobId = Guid.NewGuid(), CoreId = coreId, EndTime = DateTime.UtcNow } }).Wait();
                states.AddRangeAsync(new[] { new CoreStateInfoRecord { Id = Guid.NewGuid(), CoreId = coreId, UtcTimestamp = old }, new CoreStateInfoRecord { Id = Guid.NewGuid(), CoreId = coreId, UtcTimestamp = DateTime.UtcNow } }).Wait();

                Container.Current.Resolve<DatabaseRetentionService>().DeleteExpiredRecords();

                // The expected counts go from 3 to 2 events, from 2 to 1 job and from 2 to 1
                // state. The exact asserts follow only after this condition holds.
                StartedCoreWithDatabase.Eventually(() => events.Count() == 2 && jobs.Count() == 1 && states.Count() == 1);
                Assert.Equal(2, events.Count());
                // The one-day cutoff admits the other Core's 400-day-old event. Only an old event
                // carrying this Core's id fails the check.
                Assert.DoesNotContain(events.SelectAll(), x => x.CoreId == coreId && x.UtcTimestamp < DateTime.UtcNow.AddDays(-1));
                Assert.True(jobs.SelectAll().Single().EndTime > old);
                Assert.True(states.SelectAll().Single().UtcTimestamp > old);
            });
        }
    }
}
