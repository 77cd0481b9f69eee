using System;
using Replay.Common.Implementation.Utilities.TimeManagement;

namespace Replay.Core.Implementation.Scheduling.Planning
{
	public class MonthlyPlan : PlanBase
	{
		public MonthlyPlan(UInt32 dayOfMonth, TimeSpan at)
		{
			// dayOfMonth is unsigned, so only 0 and values above 31 are rejected.
			if (dayOfMonth <= 0 || dayOfMonth > 31)
			{
				throw new ArgumentOutOfRangeException("dayOfMonth");
			}

			if (at.TotalHours >= 24)
			{
				throw new ArgumentOutOfRangeException("at");
			}

			At = at;
			DayOfMonth = dayOfMonth;
		}

		public UInt32 DayOfMonth { get; private set; }

		public TimeSpan At { get; private set; }

		protected override Boolean TryCalculateNextPlannedTime(DateTime benchmark, out DateTime nextActionTime)
		{
			//if the target month has fewer days than the target day (eg 31 or feb) then move the time to the first of the next month

			if (DateTime.DaysInMonth(benchmark.Year, benchmark.Month) < DayOfMonth)
			{

				nextActionTime = benchmark.ChangeDayOfMonth(1).ChangeTimeOfDay(At).AddMonths(1);
				return true;
			}

			//if the day has passed

			if (benchmark.Day > DayOfMonth || (benchmark.Day == DayOfMonth && benchmark.TimeOfDay >= At))
			{
				DateTime nextActionTimeEstimate = benchmark.AddMonths(1);

				//check the next month for the ability to run on target day

				nextActionTimeEstimate = DateTime.DaysInMonth(nextActionTimeEstimate.Year, nextActionTimeEstimate.Month) < DayOfMonth ? nextActionTimeEstimate.ChangeDayOfMonth(1).ChangeTimeOfDay(At).AddMonths(1) : nextActionTimeEstimate.ChangeDayOfMonth((Int32)DayOfMonth).ChangeTimeOfDay(At);

				//set the time

				nextActionTime = nextActionTimeEstimate;
				return true;
			}

			nextActionTime = benchmark.ChangeDayOfMonth((Int32)DayOfMonth).ChangeTimeOfDay(At);
			return true;
		}
	}
}
