/*
 * Turns configuration objects into runnable commands, with one overload each for auto-reporting,
 * scheduled archiving and persisting core state. The last overload takes both the service settings
 * and the schedule settings.
 */
using Replay.Core.Contracts.AutoReporting;
using Replay.Core.Contracts.Backup;
using Replay.Core.Contracts.PersistCoreState;

namespace Replay.Core.Implementation.Scheduling
{
	public interface ICommandFactory
	{
		ICommand Create(AutoReportConfiguration autoReportConfiguration);

		ICommand Create(ScheduledArchiveConfiguration scheduledArchiveConfiguration);

		ICommand Create(PersistCoreStateServiceConfiguration scheduledPersistCoreStateServiceConfiguration,
			ScheduledPersistCoreStateConfiguration scheduledPersistCoreStateServiceScheduleConfiguration);
	}
}
