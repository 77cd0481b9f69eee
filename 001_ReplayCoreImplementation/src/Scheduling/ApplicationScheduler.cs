using System;
using System.Reactive.Concurrency;
using System.Reactive.Linq;

namespace Replay.Core.Implementation.Scheduling
{
	/// <summary>
	/// Creates schedules driven by a clock that ticks every second with the local time, the time
	/// that the plans are calculated in.
	/// </summary>
	public class ApplicationScheduler : IApplicationScheduler
	{
		private static readonly TimeSpan TickInterval = TimeSpan.FromSeconds(1);

		private readonly IObservable<DateTime> _arrowOfTime;

		public ApplicationScheduler()
		{
			_arrowOfTime = Observable.Interval(TickInterval, TaskPoolScheduler.Default).Select(_ => DateTime.Now).Publish().RefCount();
		}

		public ISchedule<TUserData> CreateSchedule<TUserData>()
		{
			return new Schedule<TUserData>(_arrowOfTime, TaskPoolScheduler.Default);
		}
	}
}
