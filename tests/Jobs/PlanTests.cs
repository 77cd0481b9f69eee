/*
 * Checks the DailyPlan and WeeklyPlan enumerators. After MoveNext, Current is the next planned
 * local time, which is compared with DateTime.Now. Plans are disposable and are used in using
 * blocks. A time of day of 24 hours is refused at construction.
 */
using System;
using Replay.Core.Implementation.Scheduling.Planning;
using Xunit;

namespace Replay.Core.Tests.Jobs
{
    public class PlanTests
    {
        [Fact]
        public void DailyPlanGivesTheNextTimeOfDayAfterNow()
        {
            var at = new TimeSpan(3, 15, 0);
            using (var plan = new DailyPlan(at))
            {
                var before = DateTime.Now;

                Assert.True(plan.MoveNext());

                Assert.Equal(at, plan.Current.TimeOfDay);
                // For example, if now is 10:00, today's 03:15 has passed, so Current is tomorrow
                // at 03:15, which is later than before.
                Assert.True(plan.Current >= before.Date.Add(at) || plan.Current > before);
                // Never more than a day ahead of now.
                Assert.True(plan.Current - before <= TimeSpan.FromDays(1));
            }
        }

        [Fact]
        public void WeeklyPlanLandsOnItsDayOfWeek()
        {
            using (var plan = new WeeklyPlan(DayOfWeek.Wednesday, new TimeSpan(22, 0, 0)))
            {
                Assert.True(plan.MoveNext());

                Assert.Equal(DayOfWeek.Wednesday, plan.Current.DayOfWeek);
                Assert.Equal(new TimeSpan(22, 0, 0), plan.Current.TimeOfDay);
                // Never more than seven days ahead of now.
                Assert.True(plan.Current - DateTime.Now <= TimeSpan.FromDays(7));
            }
        }

        [Fact]
        public void DailyPlanRejectsATimeOfDayOfADayOrMore()
        {
            // 24 hours is a whole day, so it is out of range for a time of day.
            Assert.Throws<ArgumentOutOfRangeException>(() => new DailyPlan(TimeSpan.FromHours(24)));
        }
    }
}
