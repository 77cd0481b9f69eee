using System;
using System.Diagnostics;
using System.Linq;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;
using Replay.Common.Implementation.Diagnostics;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.Diagnostics;
using Replay.Core.Contracts.Events;
using Replay.Core.Contracts.Events.EventDefinitions.ServerLogs;
using Replay.Core.Implementation.BackgroundJobs;
using System.Diagnostics.CodeAnalysis;
using Replay.Logging;

namespace Replay.Core.Implementation.Diagnostics
{
	/// <summary>
	/// Service that manages state of the current service process.
	/// </summary>
	public class ServiceStateManager : IServiceStateManager, IDisposable
	{
		/// <summary>
		/// <see cref="Replay.Logging.ILogger"/> member.
		/// </summary>
		private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

		/// <summary>
		/// Lock object.
		/// </summary>
		private static readonly object _lock = new object();

		/// <summary>
		/// Background job service member.
		/// </summary>
		private readonly IBackgroundJobService _backgroundJobService;

		/// <summary>
		/// Active background jobs organizer member.
		/// </summary>
		private readonly IActiveBackgroundJobsOrganizer _activeBackgroundJobsOrganizer;

		/// <summary>
		/// Service control.
		/// </summary>
		private readonly IServiceControl _serviceControl;

		/// <summary>
		/// Out of process runner.
		/// </summary>
		private readonly IOutOfProcRunner _outOfProcRunner;

		/// <summary>
		/// Event generator.
		/// </summary>
		private readonly IEventGenerator _eventGenerator;

		/// <summary>
		/// Token source for cancelling the waiting for finishing of all jobs.
		/// </summary>
		private CancellationTokenSource _cancellationTokenSource;

		/// <summary>
		/// Current service name.
		/// </summary>
		private readonly string _currentServiceName;

		/// <summary>
		/// Initializes a new instance of the ServiceStateManager class.
		/// </summary>
		public ServiceStateManager(IBackgroundJobService backgroundJobService, IActiveBackgroundJobsOrganizer activeBackgroundJobsOrganizer, IServiceControl serviceControl, IOutOfProcRunner outOfProcessRunner, IEventGenerator eventGenerator)
		{
			_backgroundJobService = backgroundJobService;
			_activeBackgroundJobsOrganizer = activeBackgroundJobsOrganizer;
			_serviceControl = serviceControl;
			// The name is read once here. An empty or whitespace name means this process is not
			// running as a service, and Restart and Stop then return without doing anything.
			_currentServiceName = _serviceControl.CurrentProcessServiceName;
			_outOfProcRunner = outOfProcessRunner;
			_eventGenerator = eventGenerator;
		}

		/// <summary>
		/// Gets current service state.
		/// </summary>
		public ServiceState CurrentState { get; private set; }

		/// <summary>
		/// Gets a value indicating whether current operation can be cancelled.
		/// </summary>
		public bool CanBeCanceled
		{
			// This is true only while a restart or stop is waiting for running jobs. When no jobs
			// were running, the action runs at once, no token source is created, and the request
			// can no longer be cancelled.
			get { return CurrentState != ServiceState.Running && _cancellationTokenSource != null; }
		}

		/// <summary>
		/// Restarts the service that handles the service state changes.
		/// </summary>
		/// <param name="cancelAllJobs">Should all jobs be cancelled or not. If not, we will wait for all running jobs to finish.</param>
		public void Restart(bool cancelAllJobs)
		{
			if (string.IsNullOrWhiteSpace(_currentServiceName))
			{
				_logger.Debug("Restart is called, but this process is not running as a service, there is nothing to do.");
				return;
			}

			_logger.Debug("Service restart is called; cancel all jobs = {0}.", cancelAllJobs);
			// The lock is static, so every instance shares it and state changes are serialized
			// across all of them.
			lock (_lock)
			{
				// Any earlier pending wait is cancelled first, so its continuation cannot also
				// fire. This briefly puts the state back to Running before the new state is set.
				CancelInternal(true);
				CurrentState = ServiceState.Restarting;
				_eventGenerator.GenerateEvent<CoreServiceStateChangedEvent, CoreServiceStateDetailsInfo>(new CoreServiceStateDetailsInfo() { State = CurrentState });

				if (cancelAllJobs)
				{
					CallRestartServiceOutOfProcess();
				}
				else
				{
					ExecuteWhenRunningJobsAreFinished(CallRestartServiceOutOfProcess);
				}
			}
		}

		/// <summary>
		/// Stops the service that handles the service state changes.
		/// </summary>
		/// <param name="cancelAllJobs">Should all jobs be cancelled or not. If not, we will wait for all jobs to finish.</param>
		public void Stop(bool cancelAllJobs)
		{
			if (string.IsNullOrWhiteSpace(_currentServiceName))
			{
				_logger.Debug("Stop is called, but this process is not running as a service, there is nothing to do.");
				return;
			}

			_logger.Debug("Service stop is called; cancel all jobs = {0}.", cancelAllJobs);
			lock (_lock)
			{
				CancelInternal(true);
				CurrentState = ServiceState.Stopping;
				_eventGenerator.GenerateEvent<CoreServiceStateChangedEvent, CoreServiceStateDetailsInfo>(new CoreServiceStateDetailsInfo() { State = CurrentState });

				if (cancelAllJobs)
				{
					CallStopServiceOutOfProcess();
				}
				else
				{
					ExecuteWhenRunningJobsAreFinished(CallStopServiceOutOfProcess);
				}
			}
		}

		/// <summary>
		/// Cancels the previous service operation.
		/// </summary>
		public void Cancel()
		{
			lock (_lock)
			{
				_logger.Debug("Canceling all previous service state change requests.");
				// No request-specific message is logged here. The event still reports the
				// resulting state, which is Running if a pending wait was cancelled and unchanged
				// otherwise.
				CancelInternal(false);
				_eventGenerator.GenerateEvent<CoreServiceStateChangedEvent, CoreServiceStateDetailsInfo>(new CoreServiceStateDetailsInfo() { State = CurrentState });
			}
		}

		#region Disposable methods.

		/// <summary>
		/// <see cref="IDisposable"/> member.
		/// </summary>
		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// Called when this class is disposed from <see cref="Dispose()"/>.
		/// </summary>
		/// <param name="disposing">Indicates whether this class is beeing disposed or not.</param>
		protected virtual void Dispose(bool disposing)
		{
			if (disposing)
			{
				if (_cancellationTokenSource != null)
				{
					_cancellationTokenSource.Cancel();
					_cancellationTokenSource.Dispose();
					_cancellationTokenSource = null;
				}
			}
		}
		#endregion

		/// <summary>
		/// Executes an action when all running jobs are finished.
		/// </summary>
		/// <param name="stateAction">Service state action that should be called.</param>
		[SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope", Justification = "It will be disposed in another place.")]
		[SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "We have to handle all types of possible exceptions here.")]
		private void ExecuteWhenRunningJobsAreFinished(Action stateAction)
		{
			CancellationToken tokenCopy;
			// This state is set even when no jobs are running. Only CancelInternal sets it back to
			// Running.
			_backgroundJobService.State = BackgroundJosProcessingState.WaitForJobsFinish;

			// This is a snapshot: jobs that start after this line are not waited for.
			var tasks = _activeBackgroundJobsOrganizer.RunningJobs.Select(j => j.Task).ToArray();
			if (tasks.Length == 0)
			{
				// The action runs synchronously while the caller holds the lock.
				stateAction();
				return;
			}

			var source = new CancellationTokenSource();
			// The token is copied while the source is alive. The continuation keeps checking its
			// own request even after the field is replaced or the source is disposed, when reading
			// source.Token would throw.
			tokenCopy = source.Token;
			_cancellationTokenSource = source;

			// The continuation runs once every task has ended, including faulted or cancelled
			// ones. It takes the lock before it acts.
			Task.Factory.ContinueWhenAll(tasks, t =>
			{
				try
				{
					lock (_lock)
					{
						// A later Cancel, Restart, Stop or Dispose cancels this token, and the action
						// is then skipped.
						if (tokenCopy.IsCancellationRequested)
						{
							return;
						}

						_cancellationTokenSource = null;
						source.Dispose();
						stateAction();
					}
				}
				catch (Exception exception)
				{
					// Exceptions are logged rather than rethrown, so the continuation task never
					// faults.
					_logger.ErrorException(exception, string.Concat("Failed to execute action ", stateAction.Method.Name));
				}
			});
		}

		/// <summary>
		/// Cancels the operation.
		/// </summary>
		/// <param name="needLog">Indicates whether to log the message or not.</param>
		private void CancelInternal(bool needLog = true)
		{
			if (CurrentState == ServiceState.Running)
			{
				return;
			}

			// With no pending wait, the state is left as Restarting or Stopping, because the
			// out-of-process call has already been made.
			if (!CanBeCanceled)
			{
				return;
			}

			if (needLog)
			{
				if (CurrentState == ServiceState.Restarting)
				{
					_logger.Debug("Canceling previous service restart request.");
				}
				else if (CurrentState == ServiceState.Stopping)
				{
					_logger.Debug("Canceling previous service stop request.");
				}
			}

			var copiedCancellationTokenSource = _cancellationTokenSource;
			if (copiedCancellationTokenSource != null)
			{
				try
				{
					// The source is cancelled before disposal so that the waiting continuation
					// sees the request as cancelled.
					copiedCancellationTokenSource.Cancel();
					copiedCancellationTokenSource.Dispose();
					_cancellationTokenSource = null;
				}
				catch (ObjectDisposedException)
				{
				}
			}

			// Job processing is resumed together with the service state.
			CurrentState = ServiceState.Running;
			_backgroundJobService.State = BackgroundJosProcessingState.Running;

			_logger.Debug("Service state is restored back to {0}.", CurrentState);
		}

		/// <summary>
		/// Runs a proper <see cref="ServiceHelper"/> method in a seaparate process.
		/// </summary>
		private void CallRestartServiceOutOfProcess()
		{
			_logger.Info("Starting out of process service restart operation. Current service name: {0}.", _currentServiceName);

			// Disposing the Process object releases only the handle, not the child process. A null
			// result is tolerated and only skips the log line.
			using (var process = _outOfProcRunner.CallMethodOutOfProcess(typeof(ServiceHelper), nameof(ServiceHelper.StaticRestartService), _currentServiceName))
			{
				if (process != null)
				{
					_logger.Debug("Service restart operation has started. New process ID: {0}", process.Id);
				}
			}
		}

		/// <summary>
		/// Runs a proper <see cref="ServiceHelper"/> method in a seaparate process.
		/// </summary>
		private void CallStopServiceOutOfProcess()
		{
			_logger.Info("Starting out of process service stop operation. Current service name: {0}", _currentServiceName);

			using (var process = _outOfProcRunner.CallMethodOutOfProcess(typeof(ServiceHelper), nameof(ServiceHelper.StaticStopService), _currentServiceName))
			{
				if (process != null)
				{
					_logger.Debug("Service stop operation has started. New process ID: {0}", process.Id);
				}
			}
		}
	}
}
