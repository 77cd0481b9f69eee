/*
 * Creates, tracks and retires volume image replication sessions in a thread-safe dictionary keyed
 * by each session's random Guid. The two create methods build a plain or an O3E direct session and
 * initialize it before registering it. Any failure there disposes the new session and rethrows.
 * CompleteSession completes a session and raises VolumeImageReplicated when a volume image
 * results. It always unregisters the session, even if completion throws. A timer scans every 60
 * seconds and times out sessions idle longer than their request's SessionTimeout, unless they are
 * completing. Dispose stops the timer, then disposes and forgets every session still registered.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading;
using Replay.Common.Containers.Contracts.Memory;
using Replay.Common.Implementation.Utilities;
using Replay.Core.Contracts;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.Encryption;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Contracts.Repositories;
using Replay.Core.Contracts.Replication;
using Replay.Core.Contracts.Replication.VolumeImage;
using Replay.Core.Implementation.O3E.Phantom.DirectReplication;
using Replay.Logging;

namespace Replay.Core.Implementation.Replication.VolumeImage
{
    public sealed class VolumeImageReplicationSessionManager : IVolumeImageReplicationSessionManager
    {
        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

        #region Private Members
        private const uint CheckForTimedOutSessionsInterval = 60; // in seconds

        private readonly IAgentsProvider _agents;
        private readonly IEncryptionKeyService _encryptionKeyService;
        private readonly IRepositoriesProvider _repositoriesProvider;
        private readonly IVolumeImageBuilderFactory _volumeImageBuilderFactory;
        private readonly IO3ESlaveConnectionFactory _slaveConnectionFactory;
        private readonly IMemoryAllocator _memoryAllocator;

        /// <summary>
        /// Shared by callers and the timer thread; sessions are added only after Initialize
        /// succeeds and are removed on completion, timeout or Dispose.
        /// </summary>
        private readonly ConcurrentDictionary<Guid, IVolumeImageReplicationSessionBase> _sessions;

        private Timer _timeoutTimer;
        #endregion

        #region Public events

        public event EventHandler<VolumeImageReplicatedEventArgs> VolumeImageReplicated;

        #endregion //Public events

        #region Constructor
        public VolumeImageReplicationSessionManager(
            IAgentsProvider agentsReader,
            IEncryptionKeyService encryptionKeyService,
            IRepositoriesProvider repositoriesProvider,
            IVolumeImageBuilderFactory volumeImageBuilderFactory,
            IO3ESlaveConnectionFactory slaveConnectionFactory,
            IMemoryAllocator memoryAllocator)
        {
            _agents = agentsReader;
            _encryptionKeyService = encryptionKeyService;
            _repositoriesProvider = repositoriesProvider;
            _volumeImageBuilderFactory = volumeImageBuilderFactory;
            _slaveConnectionFactory = slaveConnectionFactory;
            _memoryAllocator = memoryAllocator;

            _sessions = new ConcurrentDictionary<Guid, IVolumeImageReplicationSessionBase>();

            var timeLimit = TimeSpan.FromSeconds(CheckForTimedOutSessionsInterval);

            // Created without a schedule, then started by Change: the first scan runs one interval
            // after construction and repeats every interval.
            _timeoutTimer = new Timer(
                state => TimeoutStaleSessions());
            _timeoutTimer.Change(timeLimit, timeLimit);
        }
        #endregion

        #region Public Interface
        public IVolumeImageReplicationSession CreateNew(
            StartVolumeImageReplicationSessionRequest request,
            ReplicationMode replicationMode)
        {
            // Each session gets a fresh Guid, which is the key used by Find, RemoveSession and the
            // timeout scan.
            var session = new VolumeImageReplicationSession(_agents, _encryptionKeyService, _repositoriesProvider,
                                                            _volumeImageBuilderFactory, Guid.NewGuid(), replicationMode,
                                                            request);
            try
            {
                session.Initialize();

                // Add new session to the hash, throw exception on duplicate id because chances are zero
                _sessions.AddOrUpdate(session.Id, session,
                                      (id, oldSession) =>
                                      {
                                          // A duplicate key throws here, so the catch below
                                          // disposes the new session and the one already
                                          // registered stays in place.
                                          throw new InvalidOperationException(ReplicationLocalization.DuplicateSessionIdIsInconceivable);
                                      });

                _logger.Debug("Started new volume image replication session {0} for volume {1} as of {2} (core's local time)",
                              session.Id, request.Header.DisplayName,
                              request.Header.ReplayInfo.UtcTimestamp.UtcToLocal().ToString(ReplicationLocalization.Culture));
            }
            catch
            {
                session.Dispose();
                throw;
            }

            return session;
        }

        public IO3EDirectVolumeImageReplicationSession CreateNewO3EDirect(
            StartO3EDirectVolumeImageReplicationSessionRequest request,
            ReplicationMode replicationMode)
        {
            var session = new O3EDirectVolumeImageReplicationSession(_agents, _encryptionKeyService, _repositoriesProvider,
                                                            _volumeImageBuilderFactory, _slaveConnectionFactory, _memoryAllocator, Guid.NewGuid(), replicationMode, request);
            try
            {
                session.Initialize();

                // Add new session to the hash, throw exception on duplicate id because chances are zero
                _sessions.AddOrUpdate(session.Id, session,
                                        (id, oldSession) =>
                                        {
                                            throw new InvalidOperationException(ReplicationLocalization.DuplicateSessionIdIsInconceivable);
                                        });

                // The request is viewed as the base request type only to read its header for the
                // log line.
                var baseRequest = (StartVolumeImageReplicationSessionRequest)request;
                _logger.Debug("Started new O3E direct volume image replication session {0} for volume {1} as of {2} (core's local time)",
                                session.Id, baseRequest.Header.DisplayName,
                                baseRequest.Header.ReplayInfo.UtcTimestamp.UtcToLocal().ToString(ReplicationLocalization.Culture));
            }
            catch
            {
                session.Dispose();
                throw;
            }

            return session;
        }

        public IVolumeImageReplicationSessionBase Find(Guid id)
        {
            IVolumeImageReplicationSessionBase result;

            // On a miss, result keeps its default, so callers get null for an unknown or
            // already-removed session.
            _sessions.TryGetValue(id, out result);

            return result;
        }

        public bool IsRunningForAgent(Guid agentId)
        {
            // Linear scan over the live sessions; true if any of them was started for the given
            // agent.
            return _sessions.Any(session => session.Value.Request.AgentId == agentId);
        }

        public void CompleteSession(IVolumeImageReplicationSessionBase session, bool commit)
        {
            try
            {
                // A null image means nothing is published. The finally block still removes the
                // session, so a failed Complete does not leave it registered for the timer to time
                // out later.
                var volumeImage = session.Complete(commit);

                if (volumeImage != null)
                {
                    OnVolumeImageReplicated(volumeImage);
                }
            }
            finally
            {
                RemoveSession(session);
            }
        }
        #endregion

        #region Private methods
        private void OnVolumeImageReplicated(IVolumeImage volumeImage)
        {
            // Copying the delegate to a local keeps the null check and the call on the same
            // subscriber list, even if handlers detach on another thread.
            var volumeImageReplicated = VolumeImageReplicated;
            if (volumeImageReplicated != null)
            {
                volumeImageReplicated(this, new VolumeImageReplicatedEventArgs(volumeImage));
            }
        }

        private void TimeoutSession(IVolumeImageReplicationSessionBase session)
        {
            // A session that is completing is left registered, and CompleteSession's own
            // RemoveSession will retire it.
            if (session.IsCompleting)
            {
                _logger.Warn("Volume image replication session timeout reached, however current session is completing right now. Force session removing will be ignored.");
            }
            else
            {
                _logger.Debug("Volume image replication session '{0}' will be removed by timeout", session.Id);

                // Unregistering before calling Timeout means Find no longer returns the session
                // while it is being timed out.
                RemoveSession(session);

                session.Timeout();
            }
        }

        private void RemoveSession(IVolumeImageReplicationSessionBase session)
        {
            IVolumeImageReplicationSessionBase _;

            // Removing an id that is absent is only logged, so completion and timeout can both
            // reach here without failing.
            if (_sessions.TryRemove(session.Id, out _))
            {
                _logger.Debug("Removed volume image replication session '{0}'", session.Id);
            }
            else
            {
                _logger.Debug("Volume image replication session '{0}' was not found so not removed", session.Id);
            }
        }

        // Timer callback, MUST NOT throw
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "This method is called from a worker thread; if it throws, the whole process goes with it")]
        private void TimeoutStaleSessions()
        {
            try
            {
                // Takes a snapshot so sessions can be removed during the loop without disturbing
                // the enumeration.
                var sessions = _sessions.Select(x => x.Value).ToArray();

                foreach (var session in sessions)
                {
                    try
                    {
                        var timeout = session.Request.SessionTimeout;
                        // A zero or negative timeout disables the check. Example: a 5-minute
                        // timeout with last activity 6 minutes ago times the session out, but only
                        // at the next scan, so removal can lag by up to 60 seconds.
                        if (timeout.TotalMilliseconds > 0
                            && DateTime.UtcNow - session.LastActivity > timeout)
                        {
                            TimeoutSession(session);
                        }
                    }
                    catch (Exception ex)
                    {
                        // Errors are caught per session, so one failing session does not stop the
                        // rest of the scan.
                        _logger.ErrorException(
                            ex,
                            "An exception was encountered while checking for a timeout of session {0}", session.Id);
                    }
                }
            }
            catch(Exception ex)
            {
                _logger.ErrorException(
                    ex,
                    "The timeout stale sessions operation failed with an exception");
            }
        }
        #endregion

        #region IDisposable
        public void Dispose()
        {
            // Clearing the field makes a second Dispose skip the timer; sessions are disposed
            // directly here, not through Complete or Timeout, so no event is raised.
            var timeoutTimer = _timeoutTimer;
            if (timeoutTimer != null)
            {
                timeoutTimer.Dispose();
                _timeoutTimer = null;
            }

            foreach (var session in _sessions)
            {
                session.Value.Dispose();
            }

            _sessions.Clear();
        }
        #endregion
    }
}
