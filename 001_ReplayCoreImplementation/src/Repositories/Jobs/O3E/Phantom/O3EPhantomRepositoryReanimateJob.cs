/*
 * Reanimates one phantom repository as a background job that cannot be cancelled.
 * InitializeJobInternal looks up the repository by RepositoryId and sets the summary, and
 * Reanimate relies on the _repository field it fills. When run, the job first cancels older active
 * jobs that involve the same repository. It then gathers the volume images of all its recovery
 * points, hidden ones included, and hands them to the repository's Reanimate. A
 * SnapshotsInMemoryInvalidException is absorbed and only recorded in SnapshotsInMemoryValid, while
 * other failures are logged and propagated.
 */
using Replay.Common.O3E.Phantom.Contracts;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.Repositories;
using Replay.Core.Contracts.Repositories.O3E.Phantom;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Contracts.Utilities;
using Replay.Core.Contracts.O3E.Phantom;
using Replay.Core.Contracts.O3E.Phantom.ServerManagement;
using Replay.Core.Implementation.BackgroundJobs;
using Replay.Core.Implementation.O3E.Phantom;
using Replay.Localization.Base.Contracts;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using RepositoryException = Replay.Common.O3E.Contracts.RepositoryException;

namespace Replay.Core.Implementation.Repositories.Jobs.O3E.Phantom
{
	[BackgroundJobStaticInfo(BackgroundJobType.O3EPhantomReanimate, JobKind = BackgroundJobKind.DDS, JobProgressUnitName = "none", IsCancelable = false)]
	public class O3EPhantomRepositoryReanimateJob : BackgroundJob, IO3EPhantomRepositoryReanimateJob
	{
		private IO3ERepositoryInternal _repository;

		public O3EPhantomRepositoryReanimateJob(O3EPhantomRepositoryReanimateJobRequest request) : base(request, null)
		{
		}

		[ExternalDependency]
		public IRepositoriesProvider RepositoriesProvider
		{
			get;
			set;
		}

		[ExternalDependency]
		public IRecoveryPointsProvider RecoveryPointsProvider
		{
			get;
			set;
		}

		[ExternalDependency]
		public IBackgroundJobRepositoriesRetrieverFactory BackgroundJobRepositoriesRetrieverFactory
		{
			get;
			set;
		}

		[ExternalDependency]
		public IBackgroundJobsOrganizer BackgroundJobsOrganizer
		{
			get;
			set;
		}

		[ExternalDependency]
		public IO3EServerService ServerService
		{
			get;
			set;
		}

		public new O3EPhantomRepositoryReanimateJobRequest Request
		{
			get
			{
				return (O3EPhantomRepositoryReanimateJobRequest)base.Request;
			}
		}

		public Guid RepositoryId
		{
			get
			{
				return Request.RepositoryId;
			}
		}

		/// <summary>
		/// True once the volume images have been collected, and false if reanimation reported that
		/// in-memory snapshots are invalid.
		/// </summary>
		public bool SnapshotsInMemoryValid { get; private set; }

		protected override Action JobActionInternal
		{
			get
			{
				return (Action)Reanimate;
			}
		}

		protected override void InitializeJobInternal()
		{
			// The read-only dictionary indexer throws KeyNotFoundException when no phantom
			// repository has this id.
			_repository = (IO3ERepositoryInternal)((IReadOnlyDictionary<Guid, IO3ERepository>)RepositoriesProvider.O3EPhantomRepositories)[RepositoryId];
			Summary = SafeFormatter.Format((IFormatProvider)O3ELocalization.Culture, O3ELocalization.ReanimateRepository, (object)((IRepository)_repository).Name);
		}

		/// <summary>
		/// Lets the catch blocks below also see corrupted-state exceptions raised by native code,
		/// on runtimes that honour this attribute.
		/// </summary>
		[HandleProcessCorruptedStateExceptions]
		private void Reanimate()
		{
			try
			{
				Phase = SafeFormatter.Format((IFormatProvider)RepositoriesLocalization.Culture, RepositoriesLocalization.CancellingAllActiveRepositoryTasks, (object)((IRepository)_repository).Name);
				CancelActiveJobsForRepository();
				Phase = SafeFormatter.Format((IFormatProvider)O3ELocalization.Culture, O3ELocalization.ReanimateRepository, (object)((IRepository)_repository).Name);
				// Flattens the images of every recovery point into one list, so a point with no
				// images adds nothing.
				List<IVolumeImage> volumeImages = ((IReadOnlyDictionary<string, IRecoveryPoint>)RecoveryPointsProvider.QueryRecoveryPointsIncludingHidden((IRepository)_repository)).Values.SelectMany((IRecoveryPoint x) => x.VolumeImages).ToList();
				// Set before the call so that the SnapshotsInMemoryInvalidException handler can
				// turn it back to false.
				SnapshotsInMemoryValid = true;
				((IOcarinaRepository)_repository).Reanimate(volumeImages, Request.WillRunMaintenance);
			}
			catch (SEHException ex)
			{
				string text = SafeFormatter.Format((IFormatProvider)O3ELocalization.Culture, O3ELocalization.O3EServiceCrash, (object)((IRepository)_repository).Name);
				Logger.ErrorException(ex, text);
				// Native crashes are rethrown as a RepositoryException with the localized message,
				// and the original is kept as the inner exception.
				throw new RepositoryException(text, ex);
			}
			catch (SnapshotsInMemoryInvalidException)
			{
				SnapshotsInMemoryValid = false;
			}
			catch (Exception exception)
			{
				string text2 = SafeFormatter.Format((IFormatProvider)O3ELocalization.Culture, O3ELocalization.O3EServiceTryingReconnect, (object)((IRepository)_repository).Name);
				Logger.ErrorException(exception, text2);
				throw;
			}
		}

		private void CancelActiveJobsForRepository()
		{
			IBackgroundJobRepositoriesRetriever repositoryRetriever = BackgroundJobRepositoriesRetrieverFactory.Create();
			// Matches a job when any repository id reported for it equals this repository's id.
			JobIs jobIs = new JobIs((Func<IBackgroundJob, bool>)((IBackgroundJob job) => Enumerable.Any<Guid>(repositoryRetriever.GetRepositoriesInvolvedIn(job), (Func<Guid, bool>)((Guid id) => id == ((IRepository)_repository).Id))));
			// Skips other reanimate and agent migration jobs and any job created after this one.
			// It waits at most 10,800,000 ms (three hours) for the cancellations and then goes on.
			BackgroundJobsOrganizer.CancelWhere(JobIs.Active.And(JobIs.CreatedBefore(CreationTime)).And(jobIs).AndNot(JobIs.OfType<IO3EPhantomRepositoryReanimateJob>()).AndNot(JobIs.OfType<IAgentMigrationJob>())).Wait(10800000);
		}
	}
}
