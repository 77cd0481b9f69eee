/*
 * Plans runs a fixed whole number of hours after the start, or after the benchmark once the
 * benchmark is later than the start.
 */
using System;

namespace Replay.Core.Implementation.Scheduling.Planning
{

	public class EveryNHoursPlan : PlanBase
	{
		private readonly int _intervalInHours;
		private DateTime _startAt;

		public EveryNHoursPlan(DateTime startAt, int interval)
		{
			_intervalInHours = interval;

			// A default start means the moment of construction.
			_startAt = startAt == default(DateTime) ? DateTime.Now : startAt;
		}

		protected override Boolean TryCalculateNextPlannedTime(DateTime benchmark, out DateTime nextActionTime)
		{
			// Example: with start 08:00 and interval 6, a benchmark of 07:00 gives 14:00, and a
			// benchmark of 09:00 gives 15:00.
			nextActionTime = benchmark > _startAt ? benchmark.AddHours(_intervalInHours) : _startAt.AddHours(_intervalInHours);
			return true;
		}
	}
}
