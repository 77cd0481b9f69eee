using System;
using System.Threading;

using Replay.Agent.Contracts.Rollback;
using Replay.Common.Contracts;
using Replay.Common.Contracts.TevoLib;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.ReplayEngine;
using Replay.Core.Contracts.Rollback;
using Replay.Core.Contracts.Utilities;
using Replay.Core.Implementation.BackgroundJobs;
using Replay.Core.Implementation.BackgroundJobs.EventsGeneration;
using Replay.Core.Implementation.Events;
using Replay.Localization.Base.Contracts;
using Replay.Reporting.Contracts;

namespace Replay.Core.Implementation.Rollback
{
    /// <summary>
    /// Base for a child rollback job: the job action polls the agent until it reports the rollback
    /// finished or an exception ends the job.
    /// </summary>
    public abstract class ChildRollbackJob : ChildBackgroundJob
    {
        #region Nested types
        #endregion

        #region Public constants
        /// <summary>
        /// Milliseconds to wait between status polls and between retries of a failed poll (1000 ms
        /// = 1 s).
        /// </summary>
        public const int UpdateJobStatusInterval = 1000;
        #endregion

        #region Private fields
        private JobStatus _rollbackStatus;

        private DateTime _lastSuccessfulJobStatusUpdate;
        #endregion

        #region .ctors
        protected ChildRollbackJob(ChildBackgroundJobRequest request) : base(request)
        {
        }
        #endregion

        #region Public properties

        /// <summary>
        /// Gets the request that initiated this rollback job
        /// </summary>
        public ChildRollbackJobRequest Request
        {
            get { return (ChildRollbackJobRequest)base.Request; }
        }

        [ExternalDependency]
        public IReplayEngineService ReplayEngineService { get; set; }


        public JobStatus RollbackStatus
        {
            get
            {
                // Once the base Status is completed or running completion callbacks, it is copied
                // into the backing field so later reads keep it; before that, the value comes from
                // the last agent poll.
                var resultJobStatus = Status.IsCompleted() || Status == JobStatus.ExecutingCompletionCallbacks
                    ? RollbackStatus = Status
                    : _rollbackStatus;
                return resultJobStatus;
            }
            protected set
            {
                _rollbackStatus = value;
            }
        }
        #endregion

        #region Protected members
        protected override Action JobActionInternal
        {
            get { return UpdateJobStatus; }
        }

        protected virtual string DeviceName
        {
            get { return string.Empty; }
        }

        public override Replay.Core.Contracts.BackgroundJobs.BackgroundJobInfo SelectInfo()
        {
            var jobInfo = base.SelectInfo();
            // Reports the agent-driven status rather than the base job status.
            jobInfo.Status = RollbackStatus;
            return jobInfo;
        }

        protected void UpdateJobStatus()
        {
            // Remote rollback dtatus update failures are tolerated for AgentMountNetworkTimeout
            // to cover components communication issues
            _lastSuccessfulJobStatusUpdate = DateTime.UtcNow;

            // Ends only when a poll reports the rollback finished, or by an exception.
            while (true)
            {
                var deviceStatus = GetCurrentStatus();

                // The timestamp is refreshed only by non-null statuses, so an agent that keeps
                // returning no status for longer than AgentMountNetworkTimeout ends the job here.
                if(DateTime.UtcNow - _lastSuccessfulJobStatusUpdate > ReplayEngineService.AgentMountNetworkTimeout)
                {
                    throw new TimeoutException(RollbackLocalization.FailedToGetRemoteRollbackStatus);
                }

                try
                {
                    if (UpdateJobStatusInternal(deviceStatus))
                        return;
                }
                // TevoLib exceptions should not cause rollback to fail inside of Control Service.
                // Some exception are originated on the target server, so, even if they need to be
                // translated to something that is understandable to a user, we still need to record
                // a rollback error and proceed instead of retrying.
                catch (TevoLibraryErrorException ex)
                {
                    // The codes are HRESULTs held as signed ints, e.g. 0x80070016 read as Int32 is
                    // -2147024874. Known codes become localized messages; any other code is
                    // rethrown with its original stack.
                    switch (ex.ErrorCode)
                    {
                        case -2147024874: //0x80070016:
                             throw new InvalidOperationException(SafeFormatter.Format(RollbackLocalization.Culture, RollbackLocalization.DeviceDoesNotRecognizeTheCommand));
                        case -2147024775: //0x80070079:
                            throw new InvalidOperationException(SafeFormatter.Format(RollbackLocalization.Culture, RollbackLocalization.SemaphoreTimeoutDuringRollbackError));
                        case -2147023670: //0x800704CA:
                            throw new InvalidOperationException(SafeFormatter.Format(RollbackLocalization.Culture, RollbackLocalization.TheNetworkConnectionWasGracefullyClosed));
                        case -2147023660: //0x800704D4:
                            throw new InvalidOperationException(SafeFormatter.Format(RollbackLocalization.Culture, RollbackLocalization.NetworkConnectionWasAborted));
                        case -895409105: //0xCAA1242F
                            throw new InvalidOperationException(SafeFormatter.Format(RollbackLocalization.Culture, RollbackLocalization.VolumeActivelyInUse));
                        default:
                            throw;
                    }
                }
                // Reached only when the status was not finished.
                Thread.Sleep(UpdateJobStatusInterval);
            }
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Usage", "CA2201:DoNotRaiseReservedExceptionTypes", Justification = "This code shouldn't execute unless there's a serialization problem")]
        private bool UpdateJobStatusInternal(ChildRollbackStatus deviceStatus)
        {
            // Returns false, so polling continues and the timeout in UpdateJobStatus eventually
            // applies.
            if (deviceStatus == null)
            {
                // A special case is to report ephemeral jobs figured out as incorrect even before they are started.
                // Ephemeral job needs to report its status to the EphemeralVolumeJobStateMonitor to be removed
                // from the internal collection. So reporting Uknown status is not enough, but OK for regular rollback jobs.
                Logger.Debug("No status is available for rollback of '{0}'; for now status will be Unknown", DeviceName);
                RollbackStatus = JobStatus.Unknown;
            }
            else
            {
                // Report about a fatal rollback attempt failure
                if (deviceStatus.FailureReason != null)
                {
                    // Check if it is a disguised cancellation exception
                    if (deviceStatus.FailureReason.ServerException != null &&
                        deviceStatus.FailureReason.ServerException.Exception is OperationCanceledException)
                    {
                        Logger.Debug("Agent confirmed that rollback for device '{0}' has been canceled", DeviceName);
                        // Set before throwing so SelectInfo reports Cancelled.
                        RollbackStatus = JobStatus.Cancelled;
                        // Throws OperationCanceledException when cancellation was requested on
                        // this side.
                        CancellationToken.ThrowIfCancellationRequested();

                        // Should not really get here, since CancellationToken should fire
                        throw new InvalidOperationException(
                            SafeFormatter.Format(RollbackLocalization.Culture, RollbackLocalization.UnexpectedRollbackCancellationException,
                                                                    WhiteLabelingService.WhiteLabelingInfo.AgentProductName));
                    }

                    Logger.Debug("Rollback for device {0} failed on the agent: {1}, {2}", DeviceName, deviceStatus.FailureReason.Message, deviceStatus.FailureReason.Detail);

                    // Report unexpected by Control Service OutOfMemory exception on Urc
                    if (Request.Target.Type == RollbackTargetType.Unrecognized
                        && deviceStatus.FailureReason.ServerException != null
                        && deviceStatus.FailureReason.ServerException.Exception is OutOfMemoryException)
                    {
                        throw new ReplayException(RollbackLocalization.RollbackJobOutOfMemoryOnUrc, deviceStatus.FailureReason.ServerException.Exception);
                    }

                    // Rethrows the agent's own exception object; if the agent gave none, an
                    // ApplicationException is thrown, which is why CA2201 is suppressed.
                    throw (deviceStatus.FailureReason.ServerException != null
                              ? deviceStatus.FailureReason.ServerException.Exception
                              : null)
                          ?? new ApplicationException(RollbackLocalization.VolumeRollbackFailed);
                }

                // Report about an ongoing successful rollback
                if (deviceStatus.IsRunning && !CancellationToken.IsCancellationRequested)
                {
                    // Change phase and start time if it is a change of initial rollback job status
                    if (RollbackStatus == JobStatus.WaitingForChildJobs)
                    {
                        // WaitingForChildJobs is set in InitializeJobInternal, so phase and start
                        // time change only on the first running status.
                        Phase = RollbackLocalization.RollingBackVolume;
                        StartTime = DateTime.UtcNow;
                    }

                    RollbackStatus = JobStatus.Running;

                    // If total for job bytes to restore is not known (is 0) set it to the volume UsedCapacity
                    TotalWork = deviceStatus.TotalBytesToRestore != 0 ? deviceStatus.TotalBytesToRestore : Request.UsedCapacity;

                    Progress = deviceStatus.BytesRestoredSoFar;
                    Logger.Trace("Rollback progress for device '{0}': restored bytes '{1}' bytes to restore so far '{2}'", DeviceName, Progress, TotalWork);
                }

                // Report rollback successfully completed
                if (deviceStatus.IsFinished)
                {
                    // The running block above has already set Running if the same status had
                    // IsRunning and no cancellation was requested.
                    if (RollbackStatus == JobStatus.Running)
                    {
                        Logger.Warn("Agent reports both \"Running\" and \"Finished\" statuses");
                    }

                    if (CancellationToken.IsCancellationRequested)
                    {
                        Logger.Warn("Agent reports \"Finished\" while cancellation was requested");
                    }

                    Logger.Debug("Rollback for device '{0}' has been finished", DeviceName);

                    // Forces progress to 100% whatever the last byte count was.
                    Progress = TotalWork;
                    return true;
                }
            }

            // False makes the caller sleep and poll again.
            return false;
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "OK")]
        private ChildRollbackStatus GetCurrentStatus()
        {
            // Define start point to monitor timeout for cases when Status update fails frequently
            var startTime = DateTime.UtcNow;
            // Any exception, including cancellation and the timeout rethrow, becomes a finished
            // status carrying the failure, which UpdateJobStatusInternal turns into a job failure.
            try
            {
                while (true)
                {
                    CancellationToken.ThrowIfCancellationRequested();

                    try
                    {
                        var status = Request.UpdateStatusDelegate();
                        // A null status is returned without refreshing the timestamp.
                        if (status != null)
                        {
                            _lastSuccessfulJobStatusUpdate = DateTime.UtcNow;
                        }
                        return status;
                    }
                    catch (Exception ex)
                    {
                        // Handle regular exception due to communication issues only and tolerate them for AgentMountNetworkTimeout.
                        // Let all other exceptions to be handled by the external try-catch
                        if (DateTime.UtcNow - startTime >= ReplayEngineService.AgentMountNetworkTimeout)
                        {
                            // Rethrow to be  handled upstream
                            Logger.ErrorException(ex, "Failed to get remote rollback status with timeout.");
                            throw;
                        }
                        else
                        {
                            // Wait a little before calling agent again
                        }
                    }

                    // Reached only after a failed call within the tolerance window.
                    Thread.Sleep(UpdateJobStatusInterval);
                }
            }
            catch (Exception ex)
            {
                // If a child job receives such status it will stop monitoring remote rollback status providing a detailed
                // information and this status will be reported to the aggregative job that might try to retry this child
                // job if such a retry is expected in this case.
                return new ChildRollbackStatus
                {
                    IsRunning = false,
                    IsFinished = true,
                    FailureReason = new WCFClientBase.ServerError(ex)
                };
            }
        }
        #endregion
    }
}
