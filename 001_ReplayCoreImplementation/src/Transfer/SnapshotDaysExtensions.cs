/*
 * Checks whether a SnapshotDays flag set includes a weekday, using flag 2^day, so Sunday (0) is
 * flag 1.
 */
using System;
using Replay.Core.Contracts.Transfer;

namespace Replay.Core.Implementation.Transfer
{
	public static class SnapshotDaysExtensions
	{
		public static bool Contains(this SnapshotDays snapDays, DayOfWeek day)
		{
			return snapDays.HasFlag((SnapshotDays)Math.Pow(2, (int)day));
		}
	}
}
