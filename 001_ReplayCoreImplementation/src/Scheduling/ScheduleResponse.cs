/*
 * Immutable value passed to schedule subscribers, holding the user data, the time that just fired
 * and the next planned time.
 */
using System;
using Replay.Core.Contracts.Scheduling;

namespace Replay.Core.Implementation.Scheduling
{
	public class ScheduleResponse<TUserData> : IScheduleResponse<TUserData>
	{
		/// <summary>
		/// Either time may be null, as at a plan's first response or at its end.
		/// </summary>
		public ScheduleResponse(TUserData userData, DateTime? currentPlannedTime, DateTime? nextPlannedTime)
		{
			CurrentPlannedTime = currentPlannedTime;
			NextPlannedTime = nextPlannedTime;
			UserData = userData;
		}

		public TUserData UserData { get; private set; }

		public DateTime? CurrentPlannedTime { get; private set; }

		public DateTime? NextPlannedTime { get; private set; }
	}
}
