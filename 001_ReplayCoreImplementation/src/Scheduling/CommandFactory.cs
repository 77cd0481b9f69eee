/*
 * Builds the command for each kind of scheduled configuration: auto reports, scheduled archives
 * and scheduled core-state persistence. Every command goes through Initialize, which passes it to
 * the dependency injector before it is returned, so callers always get a command whose
 * dependencies are already set.
 */
using Replay.Core.Contracts.AutoReporting;
using Replay.Core.Contracts.Backup;
using Replay.Core.Contracts.PersistCoreState;
using Replay.Core.Contracts.Utilities;
using Replay.Core.Implementation.AutoReporting;
using Replay.Core.Implementation.Backup.Scheduling;
using Replay.Core.Implementation.PersistCoreState.Scheduling;

namespace Replay.Core.Implementation.Scheduling
{
	/// <summary>
	/// Builds the command of a scheduled entry and gives it its dependencies.
	/// </summary>
	public class CommandFactory : ICommandFactory
	{
		/// <summary>
		/// Used by Initialize on every command this factory creates.
		/// </summary>
		private readonly IDependencyInjector _dependencyInjector;

		public CommandFactory(IDependencyInjector dependencyInjector)
		{
			_dependencyInjector = dependencyInjector;
		}

		public ICommand Create(AutoReportConfiguration autoReportConfiguration)
		{
			return Initialize(new AutoReportCommand(autoReportConfiguration));
		}

		public ICommand Create(ScheduledArchiveConfiguration scheduledArchiveConfiguration)
		{
			// A scheduled archive either archives recovery points or imports an archive; each has its own command.
			var scheduledRestoreConfiguration = scheduledArchiveConfiguration as ScheduledRestoreJobConfiguration;
			// Any configuration that is not a restore job is cast to a backup job, so any other
			// subtype throws InvalidCastException here.
			return Initialize(scheduledRestoreConfiguration != null
				? (ICommand)new ScheduledRestoreCommand(scheduledRestoreConfiguration)
				: new ScheduledBackupCommand((ScheduledBackupJobConfiguration)scheduledArchiveConfiguration));
		}

		public ICommand Create(PersistCoreStateServiceConfiguration scheduledPersistCoreStateServiceConfiguration,
			ScheduledPersistCoreStateConfiguration scheduledPersistCoreStateServiceScheduleConfiguration)
		{
			return Initialize(new ScheduledPersistCoreStateCommand(scheduledPersistCoreStateServiceConfiguration, scheduledPersistCoreStateServiceScheduleConfiguration));
		}

		/// <summary>
		/// The injector initializes the same instance, which is then returned unchanged.
		/// </summary>
		private ICommand Initialize(ICommand command)
		{
			_dependencyInjector.InitializeObject(command);
			return command;
		}
	}
}
