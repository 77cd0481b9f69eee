/*
 * Runs as a child job that keeps volume image replication sessions open while remote calls drive
 * the transfer. Callers open a plain or an O3E direct session, which a lazily built replicator
 * creates and this job tracks in _openedSessions. Later calls pass the returned id, which is
 * resolved through the session manager and type-checked, and the work is forwarded to the
 * replicator. A session can be ended inline, or on a background task that callers then poll. While
 * running, the job collects replicated images that belong to its request's agents; when it ends,
 * it waits for a pending end, rolls back sessions still open, and clears the staging area only on
 * success.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Replay.Core.Contracts;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.O3E.Phantom;
using Replay.Core.Contracts.Metadata.Cache;
using Replay.Core.Contracts.Replication;
using Replay.Core.Contracts.Replication.Jobs;
using Replay.Core.Contracts.Replication.VolumeImage;
using Replay.Core.Contracts.Repositories;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Contracts.Utilities;
using Replay.Core.Implementation.BackgroundJobs;
using Replay.Core.Implementation.Agents;
using Replay.Core.Implementation.Replication.VolumeImage;
using Replay.Core.Implementation.RecoveryPoints;
using Replay.Reporting.Contracts;
using Replay.Common.Containers.Implementation.Collections;

namespace Replay.Core.Implementation.Replication.Jobs
{
	[SuppressMessage("Microsoft.Design", "CA1063:ImplementIDisposableCorrectly", Justification = "It's correct.")]
	[BackgroundJobStaticInfo(BackgroundJobType.RemoteReplicationTransferJob, IsCancelable = true, JobKind = BackgroundJobKind.Other,
		JobProgressUnitName = "none")]
	public sealed class RemoteReplicationTransferJob : ChildRemoteReplicationEchoedJob, IRemoteReplicationTransferJob
	{
		/// <summary>
		/// The factory is evaluated on first use, not in the constructor, so
		/// RemoteVolumeImagesReplicatorFactory only has to be injected before the first session
		/// call.
		/// </summary>
		private readonly Lazy<IRemoteVolumeImagesReplicator> _remoteVolumeImagesReplicator;

		/// <summary>
		/// Holds images reported as replicated for agents in this request. OnVolumeImageReplicated
		/// fills it and CompletedVolumeImages reads it.
		/// </summary>
		private readonly ConcurrentList<IVolumeImage> _completedVolumeImages;
		/// <summary>
		/// Holds sessions this job started and has not yet ended. Whatever is still here when the
		/// job ends is closed without committing.
		/// </summary>
		private readonly ConcurrentList<IVolumeImageReplicationSessionBase> _openedSessions = new ConcurrentList<IVolumeImageReplicationSessionBase>();

		/// <summary>
		/// Holds the most recent background end. Each call to
		/// StartEndingVolumeImageReplicationSession replaces it, so polling and the end-of-job wait
		/// cover only the latest one.
		/// </summary>
		private Task _endReplicationSessionTask;

		public new RemoteReplicationTransferJobRequest Request => (RemoteReplicationTransferJobRequest)base.Request;

		public RemoteReplicationTransferJob(RemoteReplicationTransferJobRequest request)
			: base(request)
		{
			Summary = request.Summary;

			_remoteVolumeImagesReplicator =
				new Lazy<IRemoteVolumeImagesReplicator>(() => RemoteVolumeImagesReplicatorFactory.Create());

			_completedVolumeImages = new ConcurrentList<IVolumeImage>();
		}

		/// <summary>
		/// Returns a snapshot array, so callers can enumerate it while the event handler keeps
		/// adding images.
		/// </summary>
		public IEnumerable<IVolumeImage> CompletedVolumeImages
		{
			get { return _completedVolumeImages.ToArray(); }
		}

		[ExternalDependency]
		public IAgentsServiceImplementation AgentsService { get; set; }

		[ExternalDependency]
		public IRemoteVolumeImagesReplicatorFactory RemoteVolumeImagesReplicatorFactory { get; set; }

		[ExternalDependency]
		public IVolumeImageReplicationSessionManager VolumeImageReplicationSessionManager { get; set; }

		[ExternalDependency]
		public IRepositoriesProvider RepositoriesProvider { get; set; }

		protected override Action JobActionInternal
		{
			get { return DoJob; }
		}

		/// <summary>
		/// Takes the replication mode from the parent job's request, which must be a
		/// RemoteReplicationJobRequest or the cast throws. Later calls use the returned id to find
		/// the session again.
		/// </summary>
		public Guid StartNewVolumeImageReplicationSession(StartVolumeImageReplicationSessionRequest request)
		{
			IVolumeImageReplicationSession session = _remoteVolumeImagesReplicator.Value.CreateNew(
				request, ((RemoteReplicationJobRequest)ParentJob.Request).ReplicationMode);

			_openedSessions.Add(session);
			return session.Id;
		}

		public Guid StartNewO3EDirectVolumeImageReplicationSession(StartO3EDirectVolumeImageReplicationSessionRequest request)
		{
			IO3EDirectVolumeImageReplicationSession session = _remoteVolumeImagesReplicator.Value.CreateNewO3EDirect(
				request, ((RemoteReplicationJobRequest)ParentJob.Request).ReplicationMode);

			_openedSessions.Add(session);
			return session.Id;
		}
		
		/// <summary>
		/// Looks the session up through the session manager rather than _openedSessions. It must
		/// implement IVolumeImageReplicationSession, or FindSessionOfCorrectType throws before the
		/// replicator is reached.
		/// </summary>
		public void NegotiateMissingRecords(Guid sessionId, Stream recordsOnMaster, Stream missingRecordsOnSlave)
		{
			IVolumeImageReplicationSession session = FindSessionOfCorrectType<IVolumeImageReplicationSession>(sessionId);
			
			_remoteVolumeImagesReplicator.Value.NegotiateMissingRecords(session, recordsOnMaster, missingRecordsOnSlave);
		}

		public void TransferMissingRecords(Guid sessionId, Stream missingRawRecords)
		{
			IVolumeImageReplicationSession session = FindSessionOfCorrectType<IVolumeImageReplicationSession>(sessionId);
			_remoteVolumeImagesReplicator.Value.TransferMissingRecords(session, missingRawRecords);
		}

		/// <summary>
		/// Drops the id from local tracking first, so the Ended cleanup will not end it a second
		/// time. The replicator then ends it only if the session manager still knows the id; an
		/// unknown id does nothing.
		/// </summary>
		public void EndVolumeImageReplicationSession(Guid sessionId, bool commit)
		{
			IVolumeImageReplicationSessionBase session = _openedSessions.FirstOrDefault(sessionItem => sessionItem.Id == sessionId);
			if (session != null)
			{
				_openedSessions.Remove(session);
			}

			IVolumeImageReplicationSessionBase iVolumeImageReplicationSessionBase = VolumeImageReplicationSessionManager.Find(sessionId);
			if (iVolumeImageReplicationSessionBase != null)
			{
				_remoteVolumeImagesReplicator.Value.EndVolumeImageReplicationSession(iVolumeImageReplicationSessionBase, commit);
			}
		}

		/// <summary>
		/// Runs the end on a thread-pool task and returns at once. The continuation runs only when
		/// the task does not complete normally, and it logs the exception only if the task faulted.
		/// </summary>
		public void StartEndingVolumeImageReplicationSession(Guid sessionId, bool commit)
		{
			_endReplicationSessionTask = Task.Factory.StartNew(() => EndVolumeImageReplicationSession(sessionId, commit));
			_endReplicationSessionTask.ContinueWith(parent =>
			{
				if (parent.Exception != null)
				{
					Logger.ErrorException(parent.Exception, "End replication session task has failed");
				}
			}, TaskContinuationOptions.NotOnRanToCompletion);
		}

		[SuppressMessage("Microsoft.Naming", "CA2204:Literals should be spelled correctly", 
			MessageId = "StartEndingVolumeImageReplicationSession", Justification = "This is method name")]
		public bool PokeVolumeImageCommittingProcess(Guid sessionId)
		{
			if (_endReplicationSessionTask == null)
			{
				throw new InvalidOperationException("Method StartEndingVolumeImageReplicationSession has not been called before");
			}

			return _endReplicationSessionTask.Wait(TimeSpan.FromSeconds(4));
		}

        public void O3EDirectNegotiateData(Guid sessionId, Stream requestFromMaster, Stream responseFromSlave)
        {
            IO3EDirectVolumeImageReplicationSession session = FindSessionOfCorrectType<IO3EDirectVolumeImageReplicationSession>(sessionId);

            _remoteVolumeImagesReplicator.Value.O3EDirectNegotiateData(session, requestFromMaster, responseFromSlave);
        }

        public void SetSnapshotIndividualBitmap(Guid sessionId, Stream bitmap)
        {
            IO3EDirectVolumeImageReplicationSession session = FindSessionOfCorrectType<IO3EDirectVolumeImageReplicationSession>(sessionId);

            _remoteVolumeImagesReplicator.Value.SetSnapshotIndividualBitmap(session, bitmap);
        }

        public void SetSnapshotFileScid(Guid sessionId, ulong scid)
        {
            IO3EDirectVolumeImageReplicationSession session = FindSessionOfCorrectType<IO3EDirectVolumeImageReplicationSession>(sessionId);

            _remoteVolumeImagesReplicator.Value.SetSnapshotFileScid(session, scid);
        }

        public O3ERemoteSnapshotFileInfo GetRemoteSnapshotFileInfo(Guid sessionId)
        {
            IO3EDirectVolumeImageReplicationSession session = FindSessionOfCorrectType<IO3EDirectVolumeImageReplicationSession>(sessionId);

            return _remoteVolumeImagesReplicator.Value.GetRemoteSnapshotFileInfo(session);
        }

		public O3ERemoteConnectionDescription GetRepositoryConnectionDescription(Guid sessionId)
		{
			IO3EDirectVolumeImageReplicationSession session = FindSessionOfCorrectType<IO3EDirectVolumeImageReplicationSession>(sessionId);
			return _remoteVolumeImagesReplicator.Value.GetRepositoryConnectionDescription(session);
		}

		/// <summary>
		/// Subscribes in Starting, so only images replicated while this job runs are collected;
		/// Ended removes the handler again.
		/// </summary>
		protected override void InitializeJobInternal()
		{
			Starting += (_, __) => VolumeImageReplicationSessionManager.VolumeImageReplicated += OnVolumeImageReplicated;

			Ended += (_, __) =>
						{
							// Waits for any pending background end first, so that it finishes
							// before leftover sessions are rolled back and the handler is
							// detached.
							if (_endReplicationSessionTask != null)
							{
								try
								{
									_endReplicationSessionTask.Wait();
								}
								catch (AggregateException)
								{
									// Already logged by the continuation in StartEndingVolumeImageReplicationSession.
								}
							}

							VolumeImageReplicationSessionManager.VolumeImageReplicated -= OnVolumeImageReplicated;

							// The write lock stops other threads from adding or removing sessions
							// while the leftovers are ended and the list is cleared.
							using (_openedSessions.LockForWrite())
							{
								foreach (IVolumeImageReplicationSessionBase openedSession in _openedSessions)
								{
									_remoteVolumeImagesReplicator.Value.EndVolumeImageReplicationSession(openedSession,
										commit: false);
								}
								_openedSessions.Clear();
							}

							// Clears the staging area only after a completed run; failed or
							// cancelled runs leave it in place.
							if (Status == JobStatus.Completed)
							{
								ClearAgentStagingArea();
							}
						};
		}

		private void DoJob()
		{
			DoWaitingLoop();
		}

		/// <summary>
		/// Looks up the parent job's agent. Nothing happens if the agent is unknown, its repository
		/// is not an IDvmRepository, or it has no staging area. A failure while clearing is logged
		/// rather than thrown, so the job's outcome is unchanged.
		/// </summary>
		[SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes",
			Justification = "An exception of clearing staging area should not fail replication")]
		private void ClearAgentStagingArea()
		{
			IAgent agent;
			if (AgentsService.AgentsProvider.AllKnownAgents.TryGetValue(
				((RemoteReplicationJob)Request.ParentBackgroundJob).AgentId, out agent))
			{
				IDvmRepository repository = agent.Repository as IDvmRepository;
				if (repository != null)
				{
					IStagingArea stagingArea = repository.StagingArea;
					if (stagingArea != null)
					{
						try
						{
							Logger.Debug("Clearing staging area for agent '{0}' located in repository '{1}'",
								agent.DisplayName, repository.Name);
							stagingArea.ClearAgent(agent.Id);
							Logger.Debug("Successfully cleared staging area for agent '{0}'", agent.DisplayName);
						}
						catch (Exception ex)
						{
							Logger.ErrorException(ex, "Clearing staging area for agent ID '{0}' has failed", agent.Id);
						}
					}
				}
			}
		}

		private void OnVolumeImageReplicated(object sender, VolumeImageReplicatedEventArgs eventArgs)
		{
			IVolumeImage volumeImage = eventArgs.VolumeImage;
			// Only images of agents in this request are recorded. The header reset below still
			// applies to every replicated image the manager reports.
			if (Request.InvolvesAgentId(volumeImage.AgentAssociation.AgentId))
			{
				_completedVolumeImages.Add(volumeImage);
			}

			// Resets the hidden, obsolete and pinned flags on the replicated copy. UpdateHeader is
			// skipped when none of them is set.
			if (volumeImage.Header.IsObsolete || volumeImage.Header.IsPinned || volumeImage.Header.IsHidden)
			{
				volumeImage.UpdateHeader(header =>
				{
					header.IsHidden = false;
					header.IsObsolete = false;
					header.IsPinned = false;
				});
			}	
		}

		/// <summary>
		/// Resolves the id through the session manager and casts the result to T. It throws
		/// InvalidOperationException when the id is unknown or the session is of a different type,
		/// so a wrong-kind call fails before reaching the replicator.
		/// </summary>
		private T FindSessionOfCorrectType<T>(Guid sessionId) where T : class, IVolumeImageReplicationSessionBase
		{
			IVolumeImageReplicationSessionBase session = VolumeImageReplicationSessionManager.Find(sessionId);
			if (session == null)
			{
				throw new InvalidOperationException(string.Format(CultureInfo.InvariantCulture,
				  "Replication session '{0}' does not exist", sessionId));
			}
			T sessionTyped = session as T;
			if (sessionTyped == null)
			{
				throw new InvalidOperationException("Method called for invalid session type");
			}

			return sessionTyped;
		}
	}
}
