/*
 * Plans runs one TimeSpan interval after the start time, or after the benchmark once the benchmark
 * is later than the start.
 */
using System;

namespace Replay.Core.Implementation.Scheduling.Planning
{
	public class FreeIntervalPlan : PlanBase
	{
		private readonly DateTime _startAt;
		private readonly TimeSpan _interval;

		public FreeIntervalPlan(DateTime startAt, TimeSpan interval)
		{
			// Unlike the hourly plan, a default start is kept as it is.
			_startAt = startAt;
			_interval = interval;
		}

		protected override Boolean TryCalculateNextPlannedTime(DateTime benchmark, out DateTime nextActionTime)
		{
			nextActionTime = benchmark > _startAt ? benchmark.Add(_interval) : _startAt.Add(_interval);
			return true;
		}
	}
}
