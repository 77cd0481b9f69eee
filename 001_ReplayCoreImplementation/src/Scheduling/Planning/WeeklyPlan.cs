/*
 * Plans runs on one weekday at the time of day At.
 */
using System;
using Replay.Common.Implementation.Utilities.TimeManagement;

namespace Replay.Core.Implementation.Scheduling.Planning
{
	public class WeeklyPlan : PlanBase
	{
		public WeeklyPlan(DayOfWeek dayOfWeek, TimeSpan at)
		{
			if (at.TotalHours > 24)
			{
				throw new ArgumentOutOfRangeException("at");
			}

			At = at;
			DayOfWeek = dayOfWeek;
		}

		public DayOfWeek DayOfWeek { get; private set; }

		public TimeSpan At { get; private set; }

		protected override Boolean TryCalculateNextPlannedTime(DateTime benchmark, out DateTime nextActionTime)
		{
			if (benchmark.DayOfWeek == DayOfWeek)
			{
				// On the target day, the run is today while At is still ahead; example: At 09:00
				// with a Wednesday target and a benchmark of Wednesday 10:00 gives next Wednesday
				// at 09:00.
				if (At > benchmark.TimeOfDay)
				{
					nextActionTime = benchmark.ChangeTimeOfDay(At);
				}
				else
				{
					nextActionTime = benchmark.AddDays(7).ChangeTimeOfDay(At);
				}

				return true;
			}

			// Spesific day of week, next plan will be after the planned day at selected time.
			benchmark = benchmark.AddDays(benchmark.DayOfWeek.NumberOfDaysTo(DayOfWeek));
			nextActionTime = benchmark.ChangeTimeOfDay(At);
			return true;
		}
	}
}
