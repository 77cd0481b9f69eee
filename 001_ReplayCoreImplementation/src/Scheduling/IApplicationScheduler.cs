/*
 * Creates schedules whose entries carry caller-defined user data of any type.
 */
namespace Replay.Core.Implementation.Scheduling
{
	public interface IApplicationScheduler
	{
		ISchedule<TUserData> CreateSchedule<TUserData>();
	}
}
