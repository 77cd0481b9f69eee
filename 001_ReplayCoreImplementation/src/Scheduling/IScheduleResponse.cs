/*
 * Covariant in its user data, and both planned times are nullable.
 */
using System;

namespace Replay.Core.Implementation.Scheduling
{
	public interface IScheduleResponse<out TUserData>
	{
		TUserData UserData { get; }

		DateTime? CurrentPlannedTime { get; }

		DateTime? NextPlannedTime { get; }
	}
}
