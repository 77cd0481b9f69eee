/*
 * Provides the base for long-running background jobs: it tracks status, progress, rate, phase and
 * summary, and reports every change through events. The constructor reads the job's static
 * attribute and counts one more start on the request. Initialize builds the rate calculator, hooks
 * cancellation, wires the start and end handlers, and creates an unstarted Task that wraps
 * JobActionInternal. StartJob sets InProgress and starts that Task, which sets Running, runs the
 * job body, lets JobTaskContinuation choose the final status, and then releases resources. Status
 * changes are serialized by _statusLock, and a completed status is never left again.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using Replay.Common.Contracts.PowerShellExecution;
using Replay.Common.Implementation.TaskParallelLibraryExtensions;
using Replay.Common.Implementation.Utilities;
using Replay.Common.Implementation.Utilities.CollectionAlgorithms;
using Replay.Common.Implementation.Utilities.RateCalculation;
using Replay.Common.O3E.Contracts;
using Replay.Common.WhiteLabeling.Contracts;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.Events;
using Replay.Core.Contracts.Events.EventDefinitions;
using Replay.Core.Contracts.Utilities;
using Replay.Core.Implementation.BackgroundJobs.EventsGeneration;
using Replay.Core.Implementation.BackgroundJobs.Resources;
using Replay.Core.Implementation.Diagnostics;
using Replay.Core.Implementation.O3E.DR;
using Replay.Localization.Base.Contracts;
using Replay.Logging;
using Replay.Reporting.Contracts;
using PhantomO3EException = Replay.Common.O3E.Phantom.Contracts.O3EException;

namespace Replay.Core.Implementation.BackgroundJobs
{
  [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling",
    Justification = "TODO")]
  [BackgroundJobStaticInfo(BackgroundJobType.Unknown, IsCancelable = true, JobKind = BackgroundJobKind.Active,
    JobProgressUnitName = "none")]
  public abstract class BackgroundJob
    : IBackgroundJob, IProlongedAction, IDisposable
  {
    public const string JobIsAlreadyRunningExceptionMessage = "Job is already running";
    public const string JobCannotBeCanceledExceptionMessage = "Job cannot be canceled";

    public const uint MaxPercentValue = 100;

    /// <summary>
    /// Maps only Success, Canceled and Failed to event types; GenerateEndedEvent indexes this map
    /// directly, so any other ended status would raise KeyNotFoundException there.
    /// </summary>
    private static readonly Dictionary<JobStatus, BackgroundJobEventType> EndedStatusEventsMap =
      new Dictionary<JobStatus, BackgroundJobEventType>
        {
          {JobStatus.Success, BackgroundJobEventType.Ended},
          {JobStatus.Canceled, BackgroundJobEventType.Canceled},
          {JobStatus.Failed, BackgroundJobEventType.Failed}
        };

    private readonly BackgroundJobStaticInfoAttribute _staticInfo;
    private readonly object _statusLock = new object();
    private CancellationTokenSource _cancellationTokenSource;
    private CancellationTokenRegistration _cancellationTokenRegistration;
    private readonly object _jobStartedLockObject = new object();
    /// <summary>
    /// The three internal handlers back the Starting, Running and Ended events; their add accessors
    /// decide whether a subscriber is stored here or invoked at once.
    /// </summary>
    private readonly EventHandlerSafe<BackgroundJobEventArgs> _startingInternal = new EventHandlerSafe<BackgroundJobEventArgs>();
    private readonly EventHandlerSafe<BackgroundJobEventArgs> _runningInternal = new EventHandlerSafe<BackgroundJobEventArgs>();
    private readonly EventHandlerSafe<BackgroundJobEventArgs> _endedInternal = new EventHandlerSafe<BackgroundJobEventArgs>();
    private IRateCalculator _rateCalculator;
      // it can not be readonly, because we should have an ability to dispose it before disposing of the job itself
    private string _phaseSecretPocket;
    private JobStatus _status;
    /// <summary>
    /// Set once under _jobStartedLockObject by StartJob, so a second start attempt is detected even
    /// from another thread.
    /// </summary>
    private volatile bool _jobStarted;
    /// <summary>
    /// Kept as long so Interlocked can read and write it atomically; the public Progress exposes it
    /// as ulong.
    /// </summary>
    private long _progress;
    private ulong _totalWork;
    private TimeSpan _estimatedTimeRemaining;
    private WCFClientBase.ServerError _failureReason;
    private string _summary;
    private string _phase;
    private double _rate;

    protected BackgroundJob(BackgroundJobRequest request, CancellationTokenSource cts = null)
    {
      var type = GetType();
      // Attribute.GetCustomAttribute searches inherited attributes, so a subclass without its own
      // attribute gets the base class's Unknown type and is rejected just below.
      _staticInfo = (BackgroundJobStaticInfoAttribute) Attribute.GetCustomAttribute(type, typeof(BackgroundJobStaticInfoAttribute));
      if (_staticInfo.JobType == BackgroundJobType.Unknown)
      {
        throw new NotSupportedException("Please, set correct job type!");
      }
      _endedInternal.Handler += OnEnded;
      Logger = LoggerFactory.Instance.GetLogger(type);
      _cancellationTokenSource = cts ?? new CancellationTokenSource();
      _status = JobStatus.NotStarted;
      Request = request;
      // Every construction counts as one more start of the same request; Summary uses this count
      // to add the retry wording.
      Request.JobStartsCount++;

      // On by default, so each Progress change feeds the rate calculator and updates Rate and
      // EstimatedTimeRemaining.
      AutoRateCalculation = true;
    }

    ~BackgroundJob()
    {
      // Base Dispose(false) releases nothing; the call only gives overrides a chance to clean up
      // unmanaged state.
      Dispose(false);
    }

    public event EventHandler<BackgroundJobEventArgs> Starting
    {
      add
      {
        // A subscriber that arrives after the job is already InProgress is invoked once, right
        // away, with the current snapshot and is not stored, so it does not miss the event.
        if (Status == JobStatus.InProgress)
        {
          On(value);
        }
        else
        {
          _startingInternal.Handler += value;
        }
      }
      remove
      {
        _startingInternal.Handler -= value;
      }
    }

    public event EventHandler<BackgroundJobEventArgs> Running
    {
      add
      {
        // Same late-subscriber rule as Starting: if Running is already reached, the handler runs
        // at once instead of being registered.
        if (Status == JobStatus.Running)
        {
          On(value);
        }
        else
        {
          _runningInternal.Handler += value;
        }
      }
      remove
      {
        _runningInternal.Handler -= value;
      }
    }

    public event EventHandler<BackgroundJobEventArgs> Ended
    {
      add
      {
        // Once the job is done, a new Ended subscriber is invoked immediately with the final info
        // and is never added to the list.
        if (IsDone)
        {
          On(value);
        }
        else
        {
          _endedInternal.Handler += value;
        }
      }
      remove
      {
        _endedInternal.Handler -= value;
      }
    }

    public event EventHandler<BackgroundJobEventArgs> Changed;

    public event EventHandler<EventArgs> QueuedJobIsCanceled;

    protected event EventHandler<BackgroundJobEventArgs> JobRequestChanged;

    public BackgroundJobType JobType
    {
      get
      {
        return _staticInfo.JobType;
      }
    }

    public BackgroundJobRequest Request { get; private set; }

    public JobProgressUnit WorkUnit { get; protected set; }

    public JobStatus Status
    {
      get
      {
        return _status;
      }
      protected set
      {
        // Equal values return before taking the lock, so no events fire for a no-op assignment.
        if (_status == value)
        {
          return;
        }
        lock (_statusLock)
        {
          // A completed status is final: later assignments, such as Canceled arriving after
          // Success, are ignored silently.
          if (_status.IsCompleted())
          {
            return;
          }
          // Cancelling a job that never ran (NotStarted or Blocked) raises QueuedJobIsCanceled
          // before the status changes; Initialize uses it to stamp StartTime.
          if ((_status == JobStatus.NotStarted || _status == JobStatus.Blocked) && value == JobStatus.Canceled &&
              QueuedJobIsCanceled != null)
          {
            QueuedJobIsCanceled(this, EventArgs.Empty);
          }
          _status = value;

          // Handlers run while _statusLock is held; Monitor locks are re-entrant, so handlers that
          // set properties on this job on the same thread do not deadlock.
          switch (value)
          {
            case JobStatus.InProgress:
            {
              On(_startingInternal);
              break;
            }
            case JobStatus.Running:
            {
              On(_runningInternal);
              break;
            }
            default:
            {
              // Statuses other than InProgress, Running or a completed one raise nothing here;
              // passing null makes On skip the call, and only Changed is raised below.
              On(value.IsCompleted() ? _endedInternal : null);
              break;
            }
          }

          OnChanged();
        }
      }
    }

    public CancellationToken CancellationToken
    {
      get
      {
        // ReSharper disable once ImpureMethodCallOnReadonlyValueField
        return _cancellationTokenSource.Token;
      }
    }

    public string JobLoggingName
    {
      get
      {
        return GetType().Name + " with id = " + Id;
      }
    }

    public bool IsCancelable
    {
      get
      {
        return _staticInfo.IsCancelable;
      }
      set
      {
        // Writes into the attribute instance read by the constructor, so the value lives with this
        // job's _staticInfo field.
        _staticInfo.IsCancelable = value;
      }
    }

    public bool HasStarted
    {
      get
      {
        return Status.HasStarted();
      }
    }

    public bool IsDone
    {
      get
      {
        return Status.IsCompleted();
      }
    }

    public Guid Id
    {
      get
      {
        return Request.JobId;
      }
    }

    public string IdLogString
    {
      get
      {
        // Produces "<job id>:<job type>" in invariant culture; it is the value pushed as the "Job
        // Id" logging context.
        return string.Format(CultureInfo.InvariantCulture, "{0}:{1}", Id, JobType);
      }
    }

    public Guid BlockerJobId { get; protected set; }

    public BackgroundJobKind JobKind
    {
      get
      {
        return _staticInfo.JobKind;
      }
    }

    public virtual uint PercentProgress
    {
      get
      {
        // Progress is clamped to TotalWork first. For a non-percent unit with Progress 30 and
        // TotalWork 120, the result is round(30/120*100) = 25; Progress 150 gives 100; TotalWork 0
        // gives 0. For the Percent unit the clamped value is returned as is.
        var realProgress = Math.Min(Progress, TotalWork);
        return (uint)(WorkUnit == JobProgressUnit.Percent
          ? realProgress
          : (TotalWork == 0 ? 0 : Math.Round((double)realProgress / TotalWork * MaxPercentValue)));
      }
    }

    public virtual ulong Progress
    {
      //progress cannot be compared with floating point arithmetic :(
      get
      {
        return (ulong)Interlocked.Read(ref _progress);
      }
      protected set
      {
        var newProgress = (long)value;
        var oldProgress = Interlocked.CompareExchange(ref _progress, newProgress, _progress);
        if (newProgress == oldProgress)
        {
          return;
        }
        // A job whose unit is None stores the value but gets no rate update and raises no Changed
        // event.
        if (WorkUnit == JobProgressUnit.None)
        {
          return;
        }
        if (AutoRateCalculation && _rateCalculator != null)
        {
          // Each observation carries a UTC timestamp, the new progress and the current TotalWork;
          // the calculator then supplies both the remaining time and the per-second rate.
          _rateCalculator.AddObservationPoint(DateTime.UtcNow, newProgress, TotalWork);
          EstimatedTimeRemaining = _rateCalculator.TimeRemaining;
          Rate = _rateCalculator.ProgressPerSecond;
        }
        OnChanged();
      }
    }

    public virtual double Rate
    {
      get
      {
        return _rate;
      }
      protected set
      {
        // CompareTo rather than == is used because double.CompareTo treats NaN as equal to NaN, so
        // repeated NaN rates do not raise Changed over and over.
        if (_rate.CompareTo(value) == 0)
        {
          return;
        }

        _rate = value;
        OnChanged();
      }
    }

    public virtual string Phase
    {
      get
      {
        return _phase;
      }
      protected set
      {
        if (_phase == value)
        {
          return;
        }

        _phase = value;
        OnChanged();
      }
    }

    public virtual string Summary
    {
      get
      {
        // On the first start the plain summary is returned; from the second start onward it is
        // wrapped in the RetryJob format with the start count, for example count 3 and the stored
        // summary.
        return Request.JobStartsCount <= 1 ? _summary : SafeFormatter.Format(BackgroundJobsLocalization.Culture, BackgroundJobsLocalization.RetryJob, Request.JobStartsCount, _summary);
      }
      protected set
      {
        if (_summary == value)
        {
          return;
        }

        _summary = value;
        OnChanged();
      }
    }

    public virtual ulong TotalWork
    {
      get
      {
        return _totalWork;
      }
      protected set
      {
        if (_totalWork == value)
        {
          return;
        }

        _totalWork = value;
        OnChanged();
      }
    }

    public virtual WCFClientBase.ServerError FailureReason
    {
      get
      {
        return _failureReason;
      }
      protected set
      {
        if (_failureReason == value)
        {
          return;
        }

        _failureReason = value;
        OnChanged();
      }
    }

    public virtual TimeSpan EstimatedTimeRemaining
    {
      get
      {
        return _estimatedTimeRemaining;
      }
      protected set
      {
        if (_estimatedTimeRemaining == value)
        {
          return;
        }

        _estimatedTimeRemaining = value;
        OnChanged();
      }
    }

    public virtual TimeSpan ElapsedTime
    {
      get
      {
        // Running statuses measure up to now, completed ones up to EndTime, and any other status
        // (not started, blocked) reports zero.
        if (Status.IsRunningJobStatus())
        {
          return DateTime.UtcNow - StartTime;
        }
        else if (Status.IsCompleted())
        {
          return EndTime - StartTime;
        }

        return new TimeSpan();
      }
    }

    public Exception FailureReasonException
    {
      get
      {
        // Only a FailureReason that carries a ServerException yields an exception; in every other
        // case this returns null.
        return FailureReason != null && FailureReason.ServerException != null
          ? FailureReason.ServerException.Exception
          : null;
      }

      protected set
      {
        // The setter turns the exception into a ServerError through ExceptionBeautifier, and that
        // ServerError is what gets stored and shown.
        FailureReason = DescribeFailureReason(value);
      }
    }

    public virtual Task Task { get; protected set; }

    [ExternalDependency]
    public IRateCalculatorFactory RateCalculatorFactory { get; set; }

    [ExternalDependency]
    public IBackgroundJobEventGenerator BackgroundJobEventGenerator { get; set; }

    [ExternalDependency]
    public IEventGenerator EventGenerator { get; set; }

    [ExternalDependency]
    public IPowerShellExecutionService PowerShellExecutionService { get; set; }

    [ExternalDependency]
    public IBackgroundJobReportingComponentsFactory ReportingComponentsFactory { get; set; }

    [ExternalDependency]
    public IWhiteLabelingService WhiteLabelingService { get; set; }

    public virtual IBackgroundJobReportingComponent ReportingComponent
    {
      get
      {
        // A new reporting component is created on every read; callers that need the same instance
        // several times should keep the result.
        return ReportingComponentsFactory.CreateBackgroundJobReportingComponent(this);
      }
    }

    public virtual DateTime EndTime { get; protected set; }
    public DateTime CreationTime { get; protected set; }
    public DateTime StartTime { get; protected set; }

    protected bool AutoRateCalculation { get; set; }

    protected IRateCalculator RateCalculator { get { return _rateCalculator; } }

    protected ILogger Logger { get; private set; }

    /// <summary>
    /// When true, the job task disposes the job in its finally block before the final status is
    /// set.
    /// </summary>
    protected virtual bool IsAutoDisposed
    {
      get
      {
        return true;
      }
    }

    protected virtual double FinalRate
    {
      get
      {
        // Uses the longer of the calculator's own elapsed time and the span from its start to
        // EndTime. With Progress 600 over 120 seconds the rate is 5; when the span is zero or
        // negative, TotalMilliseconds is not positive either, so the result is 0.
        var endedTimeSpan = EndTime - _rateCalculator.StartTime;
        var progressTimeSpan = _rateCalculator.ElapsedTime.CompareTo(endedTimeSpan) > 0
          ? _rateCalculator.ElapsedTime
          : endedTimeSpan;
        return progressTimeSpan.TotalSeconds > 0
          ? (double)Progress / progressTimeSpan.TotalSeconds
          : (ulong)(progressTimeSpan.TotalMilliseconds > 0 ? (long)Progress : 0);
      }
    }

    protected abstract Action JobActionInternal { get; }

    protected CancellationTokenSource CancellationTokenSource
    {
      get { return _cancellationTokenSource; }
    }

    protected abstract void InitializeJobInternal();

    public virtual BackgroundJobInfo SelectInfo()
    {
      // Builds a fresh snapshot on every call; OnChanged and the event helpers call it for each
      // notification, so each property here is read again each time.
      return new BackgroundJobInfo
             {
               Id = Id,
               Rate = Rate,
               Phase = Phase,
               Status = Status,
               EndTime = EndTime,
               Summary = Summary,
               Request = Request,
               Progress = Progress,
               CreationTime = CreationTime,
               StartTime = StartTime,
               TotalWork = TotalWork,
               WorkUnit = WorkUnit.Name,
               IsCancelable = IsCancelable,
               FailureReason = FailureReason,
               JobType = _staticInfo.JobType,
               EstimatedTimeRemaining = EstimatedTimeRemaining,
               JobKind = JobKind,
               BlockerJobId = BlockerJobId,
               ElapsedTime = ElapsedTime,
               JobClassName = GetType().Name
             };
    }

    public virtual bool ShouldStartNextTry()
    {
      return true;
    }

    public virtual IObservable<JobRetrySignal> NextTryEvent(BackgroundJobInfo jobInfo)
    {
      return Observable.Return(JobRetrySignal.Continue);
    }

    public virtual void Cancel()
    {
      // Cancelling the source runs OnCancellation through the registration made in Initialize,
      // which may already move the status.
      if (IsCancelable)
      {
        _cancellationTokenSource?.Cancel();
      }

      // A job that has not started is simply marked Canceled, even when it is not cancelable.
      if (!HasStarted)
      {
        Status = JobStatus.Canceled;
        return;
      }

      // Throws only after the token source has been left untouched, so a non-cancelable job that
      // is running is not disturbed.
      if (!IsCancelable)
      {
        throw new NotSupportedException(JobCannotBeCanceledExceptionMessage);
      }
      // Task is actually finished, but status is not final yet.
      if ((Task != null) && Task.IsCompleted && (!Status.IsCompleted()))
      {
        Status = JobStatus.Canceled;
      }
    }

    public void Wait()
    {
      // ReSharper disable once ImpureMethodCallOnReadonlyValueField
      Task.Wait();
    }

    public bool Wait(int millisecondsTimeout)
    {
      return Task.Wait(millisecondsTimeout);
    }

    public void Wait(CancellationToken cancellationToken)
    {
      Task.Wait(cancellationToken);
    }

    public IProlongedAction ContinueWith(Action action)
    {
      return ContinueWith(action, JobStatusFlags.Completed, true);
    }

    public IProlongedAction ContinueWith(Action action, JobStatusFlags statusFlags, bool executeSynchronously)
    {
      return ContinueWith(_ => action(), statusFlags, executeSynchronously);
    }

    public IProlongedAction ContinueWith(Action<BackgroundJobInfo> action, JobStatusFlags statusFlags, bool executeSynchronously)
    {
      // The status flags are turned into TaskContinuationOptions, and ExecuteSynchronously is
      // added when requested. The action receives a snapshot taken when the continuation runs, not
      // when it is registered.
      var options = JobStatusesHelper.GetContinuationOptionsFromFlags(statusFlags) | (executeSynchronously
        ? TaskContinuationOptions.ExecuteSynchronously
        : TaskContinuationOptions.None);
      Task.ContinueWith(task =>
                        action(SelectInfo()),
                        options).IgnoreExceptions();
      // Returns this job so continuations can be chained.
      return this;
    }
    
    [SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope", Justification = "No need to dispose task here")]
    [InitializationMethod]
    public void Initialize()
    {
      // The whole setup runs inside the job-id logging scope, so log entries made here carry the
      // job's id.
      using (PushJobIdLogicalContext())
      {
        WorkUnit = JobProgressUnit.Parse(_staticInfo.JobProgressUnitName);
        // Percent jobs always have a total of 100; other units start with 0 until the subclass
        // sets TotalWork.
        TotalWork = (uint)(WorkUnit == JobProgressUnit.Percent ? MaxPercentValue : 0);
        _rateCalculator = RateCalculatorFactory.CreateRateCalculator();
        // The registration is kept so Dispose can detach OnCancellation from the token.
        _cancellationTokenRegistration = CancellationToken.Register(OnCancellation);
        // Starting and Ended handlers added here run in addition to OnEnded, which the constructor
        // subscribed to the internal Ended handler.
        Starting += (_, __) => GenerateStartedEvent();
        Ended += (_, args) => GenerateEndedEvent(args.Info.Status, ReportingComponent);
        CreationTime = DateTime.UtcNow;
        Starting += (_, __) => StartTime = DateTime.UtcNow;
        Ended += (_, __) => EndTime = DateTime.UtcNow;
        QueuedJobIsCanceled += (_, __) => StartTime = DateTime.UtcNow;
        // The outer Task is created but not started; StartJob starts it. It shares the job's
        // token, so a cancel before it starts leaves it Canceled without running its body.
        Task = new Task(() =>
                        {
                          // The job body runs in its own long-running inner task so that its
                          // outcome can be inspected by JobTaskContinuation, whatever the outer
                          // task throws.
                          var innerTask = new Task(() => JobActionInternal(), CancellationToken, TaskCreationOptions.LongRunning);
                          try
                          {
                            lock (_statusLock)
                            {
                              // Setting Running raises the Running event under the lock before the
                              // job body begins.
                              Status = JobStatus.Running;
                            }
                            innerTask.Start();
                            innerTask.Wait();
                          }
                          catch (AggregateException aggregateException)
                          {
                            var innerException = aggregateException.Flatten().InnerException;
                            // A cancellation fault is rethrown through
                            // ThrowIfCancellationRequested so the outer task ends as Canceled
                            // rather than Faulted; if the token is not actually cancelled, the
                            // code falls through to the checks below.
                            if (innerException is OperationCanceledException)
                            {
                              // ReSharper disable once ImpureMethodCallOnReadonlyValueField
                              CancellationToken.ThrowIfCancellationRequested();
                            }
                            // Both O3E exception families are wrapped in a RepositoryException
                            // whose localized message includes the error code; anything else is
                            // rethrown unchanged.
                            var o3eException = innerException as O3EException;
                            if (o3eException != null)
                            {
                              throw new RepositoryException(SafeFormatter.Format(O3ELocalization.Culture, O3ELocalization.JobFailsWithO3EException, o3eException.ErrorCode), o3eException);
                            }
                            var o3ePhantomException = innerException as PhantomO3EException;
                            if (o3ePhantomException != null)
                            {
                              throw new RepositoryException(SafeFormatter.Format(O3ELocalization.Culture, O3ELocalization.JobFailsWithO3EException, o3ePhantomException.ErrorCode), o3ePhantomException);
                            }
                            throw;
                          }
                          finally
                          {
                            if (IsAutoDisposed)
                            {
                              Dispose();
                            }
                            // The final status comes from the inner task, not from the outer one,
                            // and this runs after any disposal; DestroyBackgroundJobStuff then
                            // drops the rate calculator and the token source.
                            JobTaskContinuation(innerTask);
                            DestroyBackgroundJobStuff();
                          }
                        }, CancellationToken,
                        TaskCreationOptions.LongRunning).IgnoreExceptions();
        InitializeJobInternal();
      }
    }

    public void Dispose()
    {
      Dispose(true);
      GC.SuppressFinalize(this);
    }

    public void StartJob()
    {
      // Only the first call gets past this check; any later call throws
      // JobIsAlreadyRunningExceptionMessage, even after the job has ended.
      lock (_jobStartedLockObject)
      {
        if (_jobStarted)
        {
          throw new InvalidOperationException(JobIsAlreadyRunningExceptionMessage);
        }
        _jobStarted = true;
      }
      // Restores the Phase saved by SetBlocked and clears BlockerJobId before the job goes
      // InProgress.
      RecoverAfterBlocking();
      Status = JobStatus.InProgress;
      try
      {
        Task.Start();
      }
      catch (Exception exception)
      {
        // If the task cannot be started, the job is marked Failed with that exception, and the
        // exception still reaches the caller.
        FailureReasonException = exception;
        Status = JobStatus.Failed;
        throw;
      }
    }

    public void SetBlocked(IBackgroundJob by, string why)
    {
      // Only the first call while not Blocked raises the Blocked event, changes the status and
      // saves the current Phase; later calls just replace the reason and the blocker id.
      if (Status != JobStatus.Blocked)
      {
        GenerateEvent(BackgroundJobEventType.Blocked, ReportingComponent);
        Status = JobStatus.Blocked;
        _phaseSecretPocket = Phase;
      }

      Phase = why;
      BlockerJobId = by.Id;

      Logger.Info("{0} is blocked by {1} because \"{2}\".", JobLoggingName, by.JobLoggingName, why);
    }

    public virtual void UpdateJobRequest(BackgroundJobRequest request)
    {
      VerifyJobCanUpdateRequest(request);
      // The new request takes the job's current id, so Id stays the same across request updates.
      request.JobId = Id;//now request id and job id are the same
      Request = request;
      OnRequestChanged();
    }

    protected virtual void Dispose(bool disposing)
    {
      if (disposing)
      {
        // Detaching the registration stops OnCancellation from running for later cancellations of
        // the token.
        _cancellationTokenRegistration.Dispose();
      }
    }

    protected virtual void JobTaskContinuation(Task antecedent)
    {
      lock (_statusLock)
      {
        // The checks run under the status lock in order: a cancelled task, then a faulted one,
        // then normal completion.
        if (antecedent.IsTaskCancelled())
        {
          Logger.Debug("Job '{0}' canceled", Summary);
          Status = JobStatus.Canceled;
        }
        else if (antecedent.IsFaulted)
        {
          var aggregateException = antecedent.Exception;
          // Only the first flattened inner exception decides whether an O3E wrapper is made;
          // otherwise the whole AggregateException becomes the failure reason.
          var exception = aggregateException.Flatten().InnerExceptions.FirstOrDefault();
          var o3eException = exception as O3EException;
          var o3ePhantomException = exception as PhantomO3EException;
          if (o3eException != null)
          {
            Logger.ErrorException(o3eException, o3eException.Message);
            var description = SafeFormatter.Format(O3ELocalization.Culture, O3ELocalization.JobFailsWithO3EException, o3eException.ErrorCode);
            FailureReasonException = new RepositoryException(description, o3eException);
          }
          else if (o3ePhantomException != null)
          {
            Logger.ErrorException(o3ePhantomException, o3ePhantomException.Message);
            var description = SafeFormatter.Format(O3ELocalization.Culture, O3ELocalization.JobFailsWithO3EException, o3ePhantomException.ErrorCode);
            FailureReasonException = new RepositoryException(description, o3ePhantomException);
          }
          else
          {
            FailureReasonException = aggregateException;
          }
          Logger.ErrorException(antecedent.Exception, "Job '{0}' failed", Summary);
          Status = JobStatus.Failed;
        }
        // Check if state was modified by canceling task
        else if ((Status != JobStatus.Failed) && (Status != JobStatus.Canceled))
        {
          {
            // Percent jobs that stop short are pushed to exactly 100 so a successful job never
            // shows partial progress, and a warning is logged.
            if ((WorkUnit == JobProgressUnit.Percent) && (Progress != MaxPercentValue))
            {
              Progress = MaxPercentValue;
              Logger.Warn("Progress of the job '{0}' were set up to 100% explicitly", Summary);
            }
            Logger.Debug("Job '{0}' completed", Summary);
            Status = JobStatus.Success;
          }
        }
      }
    }

    protected void OnRequestChanged()
    {
      On(JobRequestChanged);
    }

    protected virtual void OnCancellation()
    {
      lock (_statusLock)
      {
        // A job that is done ignores cancellation; the status setter would also refuse the change.
        if (IsDone)
        {
          return; // job is done and can not be canceled
        }
        Logger.Debug("Cancelling job '{0}'", Summary);
        if (Task == null) // task is not initialized yet
        {
          Status = JobStatus.Canceled;
          return;
        }
        // Tasks that have not run, or that were already cancelled, end as Canceled at once. A
        // running task only goes to CancellationInProgress, and JobTaskContinuation sets the final
        // status. Other task states leave the status unchanged.
        switch (Task.Status)
        {
          case TaskStatus.Created:
          case TaskStatus.WaitingForActivation:
          case TaskStatus.WaitingToRun:
          case TaskStatus.Canceled:
            Status = JobStatus.Canceled;
            break;
          case TaskStatus.Running:
          case TaskStatus.WaitingForChildrenToComplete:
            Status = JobStatus.CancellationInProgress;
            break;
        }
      }
    }

    protected void PauseRateCalculator()
    {
      // Pauses the calculator at the current UTC time; it needs Initialize to have created the
      // calculator, and it must run before DestroyBackgroundJobStuff disposes it.
      _rateCalculator.PauseObservation(DateTime.UtcNow);
    }

    protected void VerifyJobCanUpdateRequest(BackgroundJobRequest request)
    {
      // Requests can be replaced only while the job has not begun work: NotStarted, Queued,
      // RetryingBeforeInProgress or Blocked.
      if (Status != JobStatus.NotStarted &&
          Status != JobStatus.Queued &&
          Status != JobStatus.RetryingBeforeInProgress &&
          Status != JobStatus.Blocked)
      {
        Logger.Error("Cannot update job request: the job has status '{0}'", Status);
        throw new InvalidOperationException(SafeFormatter.Format(BackgroundJobsLocalization.Culture, BackgroundJobsLocalization.CannotUpdateRequest, Status));
      }
      // The new request must have exactly the same runtime type as the current one; a derived or
      // base request type is rejected.
      if (Request != null && Request.GetType() != request.GetType())
      {
        Logger.Error("The request of type '{0}' cannot be applied to job of type '{1}'", request.GetType(), GetType());
        throw new InvalidOperationException(SafeFormatter.Format(BackgroundJobsLocalization.Culture, BackgroundJobsLocalization.WrongRequestType, request.GetType(), JobType.ToLocalizedString(WhiteLabelingService.PlaceholdersReplacements)));
      }
    }

    [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "In this situation it is justified")]
    protected void OnChanged()
    {
      // Exceptions from Changed handlers are logged as errors and swallowed, so one faulty
      // subscriber cannot break a status or progress update.
      if (Changed != null)
      {
        try
        {
          Changed(this, new BackgroundJobEventArgs(SelectInfo()));
        }
        catch (Exception exception)
        {
          Logger.ErrorException(exception, "A Changed event handler threw an exception");
        }
      }
    }

    protected virtual void DestroyBackgroundJobStuff()
    {
      // Fields are set to null after disposal, so repeated calls do nothing, and later access to
      // RateCalculator returns null.
      DisposeRateCalculator();
      DisposeCancellationTokenSource();
    }

    protected void DoWithStatusLock(Action action)
    {
      lock (_statusLock)
      {
        // Lets subclasses run several steps under the same lock that guards status changes, so no
        // status change can come in between.
        action();
      }
    }

    private void RecoverAfterBlocking()
    {
      if (_phaseSecretPocket != null)
      {
        Phase = _phaseSecretPocket;
        _phaseSecretPocket = null;
      }
      // BlockerJobId is cleared even when no Phase was saved.
      BlockerJobId = Guid.Empty;
    }

    [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Just log and go")]
    private void On(EventHandler<BackgroundJobEventArgs> handler)
    {
      if (handler != null)
      {
        try
        {
          // Handlers invoked at once by the late-subscriber path have their exceptions logged at
          // debug level only.
          handler(this, new BackgroundJobEventArgs(SelectInfo()));
        }
        catch (Exception exception)
        {
          Logger.DebugException(exception, "Failed to execute in place handler");
        }
      }
    }

    private void On(EventHandlerSafe<BackgroundJobEventArgs> handler)
    {
      if (handler != null)
      {
        handler.RaiseEvent(this, new BackgroundJobEventArgs(SelectInfo()));
      }
    }

    private void OnEnded(object sender, BackgroundJobEventArgs backgroundJobEventArgs)
    {
      RecoverAfterBlocking();
      // The final rate is computed only when a task exists and the unit is measured.
      if (Task != null && WorkUnit != JobProgressUnit.None)
      {
        Rate = FinalRate;
      }
      // A successful job clears its phase. A failed or canceled job keeps its last phase, wrapped
      // in the FailedOnPhase or CanceledOnPhase text.
      if (Status == JobStatus.Success)
      {
        Phase = string.Empty;
      }
      if (!string.IsNullOrEmpty(Phase))
      {
        switch (Status)
        {
          case JobStatus.Failed:
            Phase = SafeFormatter.Format(CultureInfo.InvariantCulture, BackgroundJobsLocalization.FailedOnPhase, Phase);
            break;
          case JobStatus.Canceled:
            Phase = SafeFormatter.Format(CultureInfo.InvariantCulture, BackgroundJobsLocalization.CanceledOnPhase, Phase);
            break;
        }
      }
    }

    private static WCFClientBase.ServerError DescribeFailureReason(Exception exception)
    {
      return ExceptionBeautifier.CreateServerErrorForException(exception);
    }

    private void GenerateEvent(BackgroundJobEventType eventType, IBackgroundJobReportingComponent reportingComponent)
    {
      if (reportingComponent != null && reportingComponent.IsEventSupported(eventType))
      {
        // Events are generated only when a reporting component exists and supports the type; one
        // event is generated for each detail info it returns, using the event type it maps to.
        reportingComponent.SelectDetailsInfo(eventType).ForEach(info => EventGenerator.GenerateEvent(reportingComponent.SelectEventType(eventType), info));
      }
    }

    private void GenerateEndedEvent(JobStatus endedStatus, IBackgroundJobReportingComponent reportingComponent)
    {
      GenerateEvent(EndedStatusEventsMap[endedStatus], reportingComponent);
    }

    private void GenerateStartedEvent()
    {
      using (PushJobIdLogicalContext())
      {
        GenerateEvent(BackgroundJobEventType.Started, ReportingComponent);
      }
    }

    private IDisposable PushJobIdLogicalContext()
    {
      // Returns a scope from NDLC.Push under the key "Job Id"; disposing it ends the scope, so it
      // is always used in a using block.
      return NDLC.Push("Job Id", IdLogString);
    }

    private void DisposeRateCalculator()
    {
      if (_rateCalculator != null)
      {
        _rateCalculator.Dispose();
        _rateCalculator = null;
      }
    }

    private void DisposeCancellationTokenSource()
    {
      if (_cancellationTokenSource != null)
      {
        _cancellationTokenSource.Dispose();
        _cancellationTokenSource = null;
      }
    }
  }
}
