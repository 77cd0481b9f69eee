using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Replay.Logging;

namespace Replay.Core.Implementation.Scheduling
{
	/// <summary>
	/// Executes a command at each time of its plan (local times), until the plan ends or the
	/// returned handle is disposed. A failing command is logged and the plan goes on.
	/// </summary>
	public class CommandsScheduler : ICommandsScheduler
	{
		private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

		public IDisposable ExecuteBySchedule(ICommand command, IEnumerator<DateTime> schedule)
		{
			var cancellation = new CancellationTokenSource();
			var token = cancellation.Token;
			Task.Factory.StartNew(() => Run(command, schedule, token), token, TaskCreationOptions.LongRunning, TaskScheduler.Default);
			return new ScheduleHandle(cancellation, schedule);
		}

		private static void Run(ICommand command, IEnumerator<DateTime> schedule, CancellationToken token)
		{
			while (!token.IsCancellationRequested)
			{
				if (!schedule.MoveNext())
				{
					return;
				}
				var plannedTime = schedule.Current;
				while (!token.IsCancellationRequested)
				{
					var wait = plannedTime - DateTime.Now;
					if (wait <= TimeSpan.Zero)
					{
						break;
					}
					// Waits in slices of at most a minute, so clock changes are noticed.
					token.WaitHandle.WaitOne(wait > TimeSpan.FromMinutes(1) ? TimeSpan.FromMinutes(1) : wait);
				}
				if (token.IsCancellationRequested)
				{
					return;
				}
				try
				{
					command.Execute();
				}
				catch (Exception e)
				{
					_logger.ErrorException(e, "Scheduled command {0} failed", command.GetType().Name);
				}
			}
		}

		private sealed class ScheduleHandle : IDisposable
		{
			private CancellationTokenSource _cancellation;
			private readonly IEnumerator<DateTime> _schedule;

			public ScheduleHandle(CancellationTokenSource cancellation, IEnumerator<DateTime> schedule)
			{
				_cancellation = cancellation;
				_schedule = schedule;
			}

			public void Dispose()
			{
				var cancellation = Interlocked.Exchange(ref _cancellation, null);
				if (cancellation != null)
				{
					cancellation.Cancel();
					_schedule.Dispose();
				}
			}
		}
	}
}
