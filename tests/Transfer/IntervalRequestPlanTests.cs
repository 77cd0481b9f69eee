/*
 * Drives IntervalRequestPlan as an enumerator of transfer times over a schedule supplied by a stub
 * config helper. The stub always reports the plan as not paused and answers only the
 * protection-group lookup. Its storage and protection lookups throw, so any use of them by the
 * plan fails the test. One test checks the first two times produced by a daily 8:00 to 10:00
 * hourly interval. The other checks that a schedule without intervals yields no time at all.
 */
using System;
using Replay.Common.Contracts.Metadata.Storage;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.Transfer;
using Replay.Core.Contracts.Transfer.TransferSchedule;
using Replay.Core.Implementation.Transfer;
using Replay.Core.Implementation.Transfer.Scheduling.Planning.Implementation;
using Xunit;

namespace Replay.Core.Tests.Transfer
{
    public class IntervalRequestPlanTests
    {
        private sealed class FixedConfigReadingHelper : IConfigReadingHelper
        {
            private readonly AgentProtectionGroupConfiguration _group;

            public FixedConfigReadingHelper(TransferScheduleConfiguration schedule)
            {
                _group = new AgentProtectionGroupConfiguration { TransferScheduleConfiguration = schedule };
            }

            public bool IsForPaused() => false;

            public bool IsForUntilTimePaused() => false;

            public AgentProtectionGroupConfiguration SelectProtectionGroupConfig() => _group;

            public AgentProtectionStorageConfiguration SelectStorageConfiguration() => throw new NotSupportedException();

            public AgentProtectionConfiguration SelectProtectionConfiguration() => throw new NotSupportedException();
        }

        private static IntervalRequestPlan CreatePlan(TransferScheduleConfiguration schedule)
        {
            // Each plan gets a fresh request id and an empty volume list; only the schedule
            // differs between tests.
            return new IntervalRequestPlan(new TransferRequest(Guid.NewGuid(), new VolumeNameCollection()), new FixedConfigReadingHelper(schedule));
        }

        [Fact]
        public void PlanRequestsTransfersAtTheStepsOfTheScheduledIntervals()
        {
            // The second test shows that a Create(false) schedule on its own plans nothing. The
            // loop gives every day of the week the same interval, so a next step exists whichever
            // day the test runs on.
            var schedule = TransferScheduleConfigurationFactory.Create(false);
            foreach (DayOfWeek day in Enum.GetValues(typeof(DayOfWeek)))
            {
                // From 8:00 to 10:00 in steps of one hour, the steps are 8:00, 9:00 and 10:00.
                schedule[day].TransferScheduleItems.Add(new IntervalTransferScheduleItem(TimeSpan.FromHours(8), TimeSpan.FromHours(10), TimeSpan.FromHours(1)));
            }

            var before = DateTime.Now;
            using (var plan = CreatePlan(schedule))
            {
                Assert.True(plan.MoveNext());
                var first = plan.Current;
                // The first time may lie up to one second before the captured clock and less than
                // a day and an hour after it. For example, at 10:30 the next step is 8:00 the next
                // day, 21.5 hours later; at 7:00 it is 8:00 the same day.
                Assert.True(first >= before.AddSeconds(-1));
                Assert.True(first < before.AddDays(1).AddHours(1));
                Assert.Contains(first.TimeOfDay, new[] { TimeSpan.FromHours(8), TimeSpan.FromHours(9), TimeSpan.FromHours(10) });

                Assert.True(plan.MoveNext());
                var second = plan.Current;
                Assert.True(second > first);
                // After 10:00, the last step of the day, the next time is 8:00 on the following
                // day. Otherwise it is one hour later, e.g. 9:00 after 8:00.
                Assert.Equal(first.TimeOfDay == TimeSpan.FromHours(10) ? first.Date.AddDays(1).AddHours(8) : first.AddHours(1), second);
            }
        }

        [Fact]
        public void PlanOfAScheduleWithoutIntervalsNeverRequestsATransfer()
        {
            using (var plan = CreatePlan(TransferScheduleConfigurationFactory.Create(false)))
            {
                Assert.False(plan.MoveNext());
            }
        }
    }
}
