/*
 * Keeps at most one scheduled command per configuration entry, keyed by entry Id. Setting an entry
 * disposes any existing schedule and, unless the entry is paused, builds a plan from its
 * ScheduleConfiguration and hands it, with a new command from the subclass, to the commands
 * scheduler. Pause and resume set IsPaused and store the entry through AddOrUpdateEntry, and
 * change notifications go to the changed, paused or resumed hooks. ForceEntry runs a command at
 * once, apart from the schedule.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using Replay.Core.Contracts.Scheduling;
using Replay.Core.Implementation.Scheduling.Planning;
using Replay.ServiceHost.Contracts.Configuration;
using Replay.ServiceHost.Implementation.Services;

namespace Replay.Core.Implementation.Scheduling
{
	[SuppressMessage("Microsoft.Design", "CA1063:ImplementIDisposableCorrectly", Justification = "Disposed in base class, does not need additional disposing")]
	public abstract class SchedulingService<TEntryConfiguration> : MultielementConfigurableService<TEntryConfiguration>, ISchedulingService<TEntryConfiguration> where TEntryConfiguration : SchedulingConfiguration
	{
		private readonly ICommandsScheduler _commandsScheduler;
		/// <summary>
		/// An Id counts as scheduled exactly when it has a key here; the value is what
		/// ExecuteBySchedule returned.
		/// </summary>
		private readonly Dictionary<Guid, IDisposable> _schedulingHandlers = new Dictionary<Guid, IDisposable>();

		protected SchedulingService(ICommandsScheduler commandsScheduler, IConfigurationService configurationService, string configurationName)
			: base(configurationService, configurationName)
		{
			_commandsScheduler = commandsScheduler;
		}

		public void PauseEntry(Guid id)
		{
			SetEntryPaused(id, true);
		}

		public void ResumeEntry(Guid id)
		{
			SetEntryPaused(id, false);
		}

		public void ForceEntry(Guid id)
		{
			TEntryConfiguration configuration = GetEntryConfiguration(id);
			// A fresh command is built and run synchronously on the caller's thread, leaving any
			// schedule untouched.
			ICommand command = CreateCommand(configuration);

			command.Execute();

			NotifyEntryForced(configuration);
		}

		protected sealed override void OnEntryConfigurationSet(TEntryConfiguration configuration)
		{
			var id = configuration.Id;

			// Stopping first keeps one live schedule per Id; setting an unchanged entry still
			// restarts its plan.
			if (IsScheduled(id))
			{
				StopScheduling(id);
			}

			if (ShouldBeScheduled(configuration))
			{
				StartScheduling(configuration);
			}
		}

		protected override void OnEntryConfigurationDeleted(TEntryConfiguration configuration)
		{
			var id = configuration.Id;

			if (IsScheduled(id))
			{
				StopScheduling(id);
			}
		}

		protected sealed override void NotifyEntryChanged(ConfigurationChange<TEntryConfiguration> change)
		{
			// Only the pause flag picks the hook, so a change that edits other fields and also
			// toggles pause reports just paused or resumed.
			if (change.NewValue.ScheduleConfiguration.IsPaused == change.OldValue.ScheduleConfiguration.IsPaused)
			{
				NotifyEntryChanged(change.NewValue);
			}
			else if (change.NewValue.ScheduleConfiguration.IsPaused)
			{
				NotifyEntryPaused(change.NewValue);
			}
			else
			{
				NotifyEntryResumed(change.NewValue);
			}
		}

		protected
			virtual void NotifyEntryChanged(TEntryConfiguration configuration)
		{
		}

		protected virtual void NotifyEntryPaused(TEntryConfiguration configuration)
		{
		}

		protected virtual void NotifyEntryResumed(TEntryConfiguration configuration)
		{
		}

		protected virtual void NotifyEntryForced(TEntryConfiguration configuration)
		{
		}

		protected abstract ICommand CreateCommand(TEntryConfiguration configuration);

		private void SetEntryPaused(Guid id, Boolean isPaused)
		{
			TEntryConfiguration configuration = GetEntryConfiguration(id);
			configuration.ScheduleConfiguration.IsPaused = isPaused;
			AddOrUpdateEntry(configuration);
		}

		private Boolean IsScheduled(Guid id)
		{
			return _schedulingHandlers.ContainsKey(id);
		}

		private void StopScheduling(Guid id)
		{
			// Disposes the handle, then drops the key so that IsScheduled turns false.
			_schedulingHandlers[id].Dispose();
			_schedulingHandlers.Remove(id);
		}

		private static Boolean ShouldBeScheduled(TEntryConfiguration configuration)
		{
			return configuration.ScheduleConfiguration.IsPaused == false;
		}

		[SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope", Justification = "disposed through handler")]
		private void StartScheduling(TEntryConfiguration configuration)
		{
			IEnumerator<DateTime> plan = CreateSchedule(configuration.ScheduleConfiguration);
			ICommand command = CreateCommand(configuration);

			// The indexer would overwrite a handle without disposing it; OnEntryConfigurationSet
			// stops any earlier one first.
			_schedulingHandlers[configuration.Id] = _commandsScheduler.ExecuteBySchedule(command, plan);
		}

		private static IEnumerator<DateTime> CreateSchedule(ScheduleConfiguration scheduleConfiguration)
		{
			// The configured time goes through ToLocalTime, and only its time of day is kept.
			var localizedTime = scheduleConfiguration.Time.ToLocalTime();
			var adjustedTimeSpan = new TimeSpan(localizedTime.TimeOfDay.Ticks);

			// Type tests run in the order daily, weekly, monthly, hourly; any other subtype
			// throws.
			if (scheduleConfiguration is DailyScheduleConfiguration)
			{
				return new DailyPlan(adjustedTimeSpan);
			}

			var weeklyConfiguration = scheduleConfiguration as WeeklyScheduleConfiguration;

			if (weeklyConfiguration != null)
			{
				return new WeeklyPlan(weeklyConfiguration.DayOfWeek, adjustedTimeSpan);
			}

			var monthlyConfiguration = scheduleConfiguration as MonthlyScheduleConfiguration;
			if (monthlyConfiguration != null)
			{
				// A value of 32 selects the last-day plan; MonthlyPlan's constructor rejects 0 and
				// anything above 31.
				if (monthlyConfiguration.DayOfMonth == 32)
				{
					return new LastDayOfMonthPlan(adjustedTimeSpan);
				}

				return new MonthlyPlan(monthlyConfiguration.DayOfMonth, adjustedTimeSpan);
			}

			var hourlyScheduleConfiguration = scheduleConfiguration as HourlyScheduleConfiguration;
			if (hourlyScheduleConfiguration != null)
			{
				// Uses the raw Time as the start, not the local time of day, and truncates the
				// interval to whole hours, so 90 minutes becomes 1.
				return new EveryNHoursPlan(scheduleConfiguration.Time, (int)hourlyScheduleConfiguration.Interval.TotalHours);
			}

			throw new ArgumentException("Unsupported schedule configuration was passed to the method.");
		}
	}
}
