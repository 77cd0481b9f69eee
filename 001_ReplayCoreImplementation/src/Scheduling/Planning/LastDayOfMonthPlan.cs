/*
 * Plans runs on the last day of each month at the time of day At.
 */
using System;
using Replay.Common.Implementation.Utilities.TimeManagement;

namespace Replay.Core.Implementation.Scheduling.Planning
{
	public class LastDayOfMonthPlan : PlanBase
	{
		public LastDayOfMonthPlan(TimeSpan at)
		{
			if (at.TotalHours >= 24)
			{
				throw new ArgumentOutOfRangeException("at");
			}

			At = at;
		}

		public TimeSpan At { get; private set; }

		protected override Boolean TryCalculateNextPlannedTime(DateTime benchmark, out DateTime nextActionTime)
		{
			Int32 daysInMonth = DateTime.DaysInMonth(benchmark.Year, benchmark.Month);

			// The run is still ahead this month unless the benchmark is on the last day at or
			// after At.
			if (daysInMonth > benchmark.Day || (daysInMonth == benchmark.Day && benchmark.TimeOfDay < At))
			{
				// we haven't passed the point of the day so lets run again
				nextActionTime = benchmark.ChangeDayOfMonth(daysInMonth).ChangeTimeOfDay(At);
				return true;
			}

			// set benchmark to next month
			daysInMonth = DateTime.DaysInMonth(benchmark.AddMonths(1).Year, benchmark.AddMonths(1).Month);

			// Example: a benchmark of 31 January 23:00 with At 22:00 gives the last day of
			// February, the 28th or 29th, at 22:00.
			nextActionTime = benchmark.AddMonths(1).ChangeDayOfMonth(daysInMonth).ChangeTimeOfDay(At);
			return true;
		}
	}
}
