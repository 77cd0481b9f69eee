/*
 * Keeps a cached pairing status for one remote slave core and refreshes it from that core in the
 * background. The constructor seeds _status from the configured pairing status and starts
 * DoStartTask. That loop waits one cache lifetime, calls GetValue(true), and repeats until its
 * token is cancelled. GetValue(true) asks the client from GetClient to sync the pairing status and
 * turns each kind of failure into an unreachable status with error details. It raises
 * StatusChanged only when the synced value, the state or the reachability changes. Dispose cancels
 * the loop and waits for it before releasing the token source.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

using Replay.Core.Contracts.Replication;
using Replay.Core.Contracts.Replication.Pairing;
using Replay.Common.Contracts.Metadata;
using Replay.Common.Implementation.Cache;
using Replay.Localization.Base.Contracts;
using Replay.Common.WhiteLabeling.Contracts;
using WCFClientBase;

namespace Replay.Core.Implementation.Replication
{
    [SuppressMessage("Microsoft.Design", "CA1001:TypesThatOwnDisposableFieldsShouldBeDisposable", Justification = "but not must")]
    public class CachedReplicationPairingStatus : CachedActionBase
    {
        private readonly ICoreReplicationClientFactory _coreReplicationClientFactory;
        private readonly IRemoteSlaveCore _remoteSlaveCore;
        private readonly IWhiteLabelingService _whiteLabelingService;
        private readonly ICoreMetadataService _metadataService;

        /// <summary>
        /// _clientLock guards creation of _coreReplicationClient in GetClient.
        /// _alreadyLoggedMessage holds exception messages already written to the debug log, so a
        /// refresh that keeps failing with the same message is logged once, until a successful
        /// changed sync clears the list.
        /// </summary>
        private readonly object _clientLock;
        private readonly IList<string> _alreadyLoggedMessage;
        /// <summary>
        /// Written by the background refresh loop and read by any caller of GetValue, which can be
        /// on other threads.
        /// </summary>
        private volatile ReplicationPairingStatus _status;
        private ICoreReplicationClient _coreReplicationClient;
        private Task _pendingTask;
        private CancellationTokenSource _cancellationTokenSource;
        /// <summary>
        /// Stays 0 until Dispose first runs, then becomes 1. It is set with Interlocked so the
        /// cleanup runs only once.
        /// </summary>
        private int _disposing;

        [SuppressMessage("Microsoft.Naming", "CA1710:IdentifiersShouldHaveCorrectSuffix", Justification = "This is not a UI event")]
        [SuppressMessage("Microsoft.Design", "CA1009:DeclareEventHandlersCorrectly", Justification = "This is not a UI event")]
        public event Action<ReplicationPairingStatus> StatusChanged;

        public CachedReplicationPairingStatus(ICoreReplicationClientFactory coreReplicationClientFactory, IRemoteSlaveCore remoteSlaveCore,
            IWhiteLabelingService whiteLabelingService, ICoreMetadataService metadataService)
        {
            _cancellationTokenSource = new CancellationTokenSource();
            _coreReplicationClientFactory = coreReplicationClientFactory;
            _remoteSlaveCore = remoteSlaveCore;
            // The cache starts as a clone of the configured pairing status. If the as-cast yields
            // null, GetValue returns a new status until a refresh fills the cache.
            _status = _remoteSlaveCore.RemoteSlaveCoreConfiguration.PairingStatus.Clone() as ReplicationPairingStatus;

            // The refresh loop starts as soon as the object is built, but its first refresh comes
            // only after one cache lifetime has passed.
            _pendingTask = Task.Factory.StartNew(DoStartTask, _cancellationTokenSource.Token);
            
            _whiteLabelingService = whiteLabelingService;
            _metadataService = metadataService;
            _clientLock = new object();
            _alreadyLoggedMessage = new List<string>();
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "We just need to prevent crash")]
        public ReplicationPairingStatus GetValue(bool forceRefresh)
        {
            // Without forceRefresh, the cached status is returned with no remote call.
            if (forceRefresh)
            {
                // These locals are set inside the first delegate passed to Invoke and read by the
                // second, which raises the event only if statusChanged was set.
                ReplicationPairingStatus changedStatus = null;
                var statusChanged = false;
                Invoke(() =>
                {
                    // The client is fetched outside the try, so a failure in GetClient is not
                    // handled by the catch blocks below.
                    var client = GetClient();

                    try
                    {
                        // use pairing status and not master core IDs because of 
                        // synchronization method which has to pass the master 
                        // core IDs as the first parameter.
                        var pairingStatus = client.SyncPairingStatus(_remoteSlaveCore.GetMasterCorePairingStatus());

                        // A result is taken only when ReplicationPairingStatusEqualityComparer
                        // finds it different from the cache. An equal result, or a null one,
                        // leaves _status unchanged and raises no event.
                        if (!ReplicationPairingStatusEqualityComparer.Instance.Equals(_status, pairingStatus))
                        {
                            changedStatus = pairingStatus;

                            if (changedStatus != null)
                            {
                                // Clearing the remembered messages lets the next failure be logged
                                // again after the link recovers.
                                _alreadyLoggedMessage.Clear();

                                // A successful sync shows that the remote core answered, so the
                                // new status is marked reachable before it replaces the cache.
                                changedStatus.IsReachable = true;
                                _status = changedStatus;

                                statusChanged = true;
                            }
                        }
                    }
                    catch (InvalidResponseException exception)
                    {
                        // Each failure branch works on a clone of the cached status, or on a new
                        // status if none is cached.
                        changedStatus = _status == null ? new ReplicationPairingStatus() : _status.Clone() as ReplicationPairingStatus;

                        // statusChanged becomes true only if the status was reachable before, so a
                        // core that stays down does not raise the event on every refresh.
                        SetIsRachableFalse(changedStatus, ref statusChanged);

                        changedStatus.ErrorDetails = new ServerError(exception);

                        // if Forbidden error (403) is until our status is allready Forbidden
                        // do not send event StatusChanged to clients
                        if (exception.StatusCode == HttpStatusCode.Forbidden)
                        {
                            // A 403 sets the state to Forbidden and counts as a change the first
                            // time. When the state is already Forbidden, only the cache is updated
                            // with the new error details, and the event fires only if reachability
                            // flipped.
                            if (changedStatus.State != ReplicationPairingState.Forbidden)
                            {
                                changedStatus.State = ReplicationPairingState.Forbidden;
                                _status = changedStatus;
                                statusChanged = true;
                            }
                            else
                            {
                                _status = changedStatus;
                            }
                        }
                        else
                        {
                            // This log is not filtered through _alreadyLoggedMessage, so it
                            // repeats on each failing refresh.
                            Logger.DebugException(exception, "Failed to get pairing status from remote core");
                        }
                    }
                    catch (HttpUnauthorizedRequestException exception)
                    {
                        // An unauthorized reply is recorded as an OldCoreConnectedException whose
                        // message carries the product name and this core's version. The Message
                        // shown to the user says the remote core is unavailable.
                        changedStatus = _status == null ? new ReplicationPairingStatus() : _status.Clone() as ReplicationPairingStatus;

                        SetIsRachableFalse(changedStatus, ref statusChanged);

                        var someMessage = SafeFormatter.Format(ReplicationLocalization.Culture,
                            ReplicationLocalization.TargetCoreMightBeOld, _whiteLabelingService.WhiteLabelingInfo.CoreProductName, _metadataService.GetCurrentBasic().Version);

                        var oldCoreConnectedException = new OldCoreConnectedException(someMessage, exception);

                        changedStatus.ErrorDetails = new ServerError(oldCoreConnectedException)
                                                     {
                                                         Message = SafeFormatter.Format(ReplicationLocalization.Culture,
                                                                     ReplicationLocalization.RemoteCoreIsUnavailable, _whiteLabelingService.WhiteLabelingInfo.CoreProductName)
                                                     };

                        _status = changedStatus;
                        // Logged once for each distinct exception message, until a successful
                        // changed sync clears the list.
                        if (!_alreadyLoggedMessage.Contains(exception.Message))
                        {
                            Logger.DebugException(exception, "Failed to call to remote core API");
                            _alreadyLoggedMessage.Add(exception.Message);
                        }
                    }
                    catch (ServiceMethodCallFailedException exception)
                    {
                        changedStatus = _status == null ? new ReplicationPairingStatus() : _status.Clone() as ReplicationPairingStatus;

                        SetIsRachableFalse(changedStatus, ref statusChanged);

                        // WSAAddress could not be reached probable software was not running of network was disconnected
                        changedStatus.ErrorDetails = new ServerError(exception)
                        {
                            Message = SafeFormatter.Format(ReplicationLocalization.Culture,
                                                    ReplicationLocalization.RemoteCoreIsUnavailable, _whiteLabelingService.WhiteLabelingInfo.CoreProductName)
                        };

                        _status = changedStatus;
                        if (!_alreadyLoggedMessage.Contains(exception.Message))
                        {
                            Logger.DebugException(exception, "Failed to connect to remote core");
                            _alreadyLoggedMessage.Add(exception.Message);
                        }
                    }
                    catch (Exception exception)
                    {
                        // Unlike the other branches, a missing cached status becomes a new status
                        // with state Unknown, and that alone counts as a change so the event
                        // fires.
                        changedStatus = _status != null ? _status.Clone() as ReplicationPairingStatus : null;

                        if (changedStatus == null)
                        {
                            changedStatus = new ReplicationPairingStatus { State = ReplicationPairingState.Unknown };
                            statusChanged = true;
                        }

                        SetIsRachableFalse(changedStatus, ref statusChanged);

                        changedStatus.ErrorDetails = new ServerError(exception);

                        _status = changedStatus;
                        if (!_alreadyLoggedMessage.Contains(exception.Message))
                        {
                            Logger.DebugException(exception, "Failed to get pairing status from remote core");
                            _alreadyLoggedMessage.Add(exception.Message);
                        }
                    }


                },
                       () =>
                       {
                           if (statusChanged)
                           {
                               OnStatusChanged(changedStatus);
                           }
                       });
            }

            // Returns a clone of the cache, or a new status rather than null when nothing is
            // cached.
            return _status == null ? new ReplicationPairingStatus() : _status.Clone() as ReplicationPairingStatus;
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "It's ok.")]
        protected override void Dispose(bool disposing)
        {
            // CompareExchange lets only the first call through. A first call with disposing false
            // still sets the flag, so a later Dispose(true) skips this cleanup.
            if (Interlocked.CompareExchange(ref _disposing, 1, 0) == 0 && disposing)
            {
                if (_cancellationTokenSource != null)
                {
                    // Cancelling signals the wait handle in DoStartTask, so the loop returns
                    // without starting another refresh.
                    _cancellationTokenSource.Cancel();
                }

                if (_pendingTask != null)
                {
                    try
                    {
                        // Waiting here keeps the token source from being disposed while the loop
                        // still reads it. A faulted or cancelled task throws from Wait, and that
                        // exception is logged instead of propagated.
                        _pendingTask.Wait();
                    }
                    catch (Exception exception)
                    {
                        Logger.ErrorException(exception, "Pending Task has thrown an exception. That is OK if operation is canceled.");
                    }

                    _pendingTask.Dispose();
                    _pendingTask = null;
                }

                if (_cancellationTokenSource != null)
                {
                    _cancellationTokenSource.Dispose();
                    _cancellationTokenSource = null;
                }
            }

            base.Dispose(disposing);
        }
        private void OnStatusChanged(ReplicationPairingStatus newStatus)
        {
            if (StatusChanged != null)
            {
                StatusChanged(newStatus.Clone() as ReplicationPairingStatus);
            }
        }

        private void DoStartTask()
        {
            while (!_cancellationTokenSource.Token.IsCancellationRequested)
            {
                try
                {
                    // A zero CacheLifetime falls back to five minutes. The value is read again on
                    // each pass, so a changed lifetime applies to the next wait.
                    var cacheLifetime = _remoteSlaveCore.RemoteSlaveCoreConfiguration.CacheLifetime == TimeSpan.Zero
                                            ? TimeSpan.FromMinutes(5)
                                            : _remoteSlaveCore.RemoteSlaveCoreConfiguration.CacheLifetime;

                    // WaitOne returns true when the token is cancelled during the wait, which ends
                    // the loop. It returns false when the full lifetime passed and a refresh is
                    // due.
                    if (_cancellationTokenSource.Token.WaitHandle.WaitOne(cacheLifetime))
                        return;

                    GetValue(true);
                }
                catch (OperationCanceledException exception)
                {
                    Logger.DebugException(exception, "Pending status process was cancelled.");
                    return;
                }
                catch (Exception exception)
                {
                    Logger.ErrorException(exception, "Failed to process pending status.");
                    // Rethrowing ends the loop and faults the task, and Dispose observes that
                    // fault through Wait.
                    throw;
                }
            }
        }

        private ICoreReplicationClient GetClient()
        {
            Thread.MemoryBarrier();
            // The barrier forces a fresh read before the unlocked check. A client is rebuilt when
            // none exists or when the slave core's Uri no longer matches the client's. The check
            // repeats under the lock so two threads do not both create one.
            if (_coreReplicationClient == null || _remoteSlaveCore.Uri != _coreReplicationClient.Uri)
            {
                lock (_clientLock)
                {
                    if (_coreReplicationClient == null || _remoteSlaveCore.Uri != _coreReplicationClient.Uri)
                    {
                        _coreReplicationClient = _coreReplicationClientFactory.Create(_remoteSlaveCore.Uri);
                    }
                }
            }

            return _coreReplicationClient;
        }

        private static void SetIsRachableFalse(ReplicationPairingStatus pairingStatus, ref bool isStatusChanged)
        {
            // Flags a change only on a reachable-to-unreachable transition. An already unreachable
            // status leaves isStatusChanged as it was.
            if (pairingStatus.IsReachable)
            {
                pairingStatus.IsReachable = false;
                isStatusChanged = true;
            }
        }
    }
}
