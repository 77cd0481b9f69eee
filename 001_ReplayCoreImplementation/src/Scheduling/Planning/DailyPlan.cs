/*
 * Plans one run per day at the fixed time of day At, computed from a benchmark moment.
 */
using System;
using Replay.Common.Implementation.Utilities.TimeManagement;

namespace Replay.Core.Implementation.Scheduling.Planning
{
	public class DailyPlan : PlanBase
	{
		public DailyPlan(TimeSpan at)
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
			// Example: with At 02:00, a benchmark of 10:00 gives tomorrow at 02:00, and a
			// benchmark of 01:00 gives today at 02:00.
			nextActionTime = benchmark.TimeOfDay > At ? benchmark.AddDays(1.0).ChangeTimeOfDay(At) : benchmark.ChangeTimeOfDay(At);
			return true;
		}
	}
}
