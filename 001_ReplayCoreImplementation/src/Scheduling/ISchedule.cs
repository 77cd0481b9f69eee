using System;
using System.Collections.Generic;

namespace Replay.Core.Implementation.Scheduling
{
	/// <summary>
	/// Runs several plans on one clock and reports each planned time that has come.
	/// </summary>
	public interface ISchedule<TUserData> : IDisposable
	{
		IObservable<IEnumerable<IScheduleResponse<TUserData>>> MultiResponse { get; }

		IObservable<IEnumerable<IScheduleResponse<TDerivedUserData>>> MultiResponseOfType<TDerivedUserData>();

		IDisposable AddPlan<TDerivedUserData>(IEnumerator<DateTime> plan, TDerivedUserData userData, IObserver<IScheduleResponse<TDerivedUserData>> planObserver)
			where TDerivedUserData : TUserData;

		IDisposable AddPlan<TDerivedUserData>(IEnumerator<DateTime> plan, TDerivedUserData userData)
			where TDerivedUserData : TUserData;
	}
}
