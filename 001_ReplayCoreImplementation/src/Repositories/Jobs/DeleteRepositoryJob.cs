/*
 * Deletes or disconnects a repository as a non-cancelable background job, then removes agents left
 * with recovery points only in it. Initialization finds the repository by id, failing early if it
 * is absent, and picks a disconnect or delete summary. The job action first cancels other active
 * jobs on the repository, then dispatches by type: O3E and Phantom go to their repository services
 * with the content and container flags, and anything else is deleted through the DVM service. The
 * continuation runs the agent cleanup and then hands on to the base continuation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Replay.Common.Contracts.Repositories;
using Replay.Common.O3E.Contracts;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.O3E;
using Replay.Core.Contracts.Repositories;
using Replay.Core.Contracts.Repositories.Exceptions;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Contracts.Utilities;
using Replay.Core.Implementation.BackgroundJobs;
using Replay.Core.Implementation.O3E.DR;
using Replay.Localization.Base.Contracts;
using RepositoryException = Replay.Common.O3E.Contracts.RepositoryException;

namespace Replay.Core.Implementation.Repositories.Jobs
{
	[BackgroundJobStaticInfo(BackgroundJobType.DeleteRepository, IsCancelable = false, JobProgressUnitName = "none")]
	public class DeleteRepositoryJob : BackgroundJob, IDeleteRepositoryJob
	{
		#region Dependencies

		[ExternalDependency]
		public IO3ERepositoryService O3ERepositoryService { get; set; }

		[ExternalDependency]
		public Replay.Core.Contracts.O3E.Phantom.IO3ERepositoryService O3EPhantomRepositoryService { get; set; }

		[ExternalDependency]
		public IDvmRepositoryService DvmRepositoryService { get; set; }

		[ExternalDependency]
		public IRepositoriesProvider RepositoriesProvider { get; set; }

		[ExternalDependency]
		public IRepositoryJobHelper RepositoryJobHelper { get; set; }

		[ExternalDependency]
		public IRecoveryPointsProvider RecoveryPointsProvider { get; set; }

		[ExternalDependency]
		public IAgentsProvider AgentsProvider { get; set; }

		#endregion

		public DeleteRepositoryJob(DeleteRepositoryJobRequest request) : base(request, null)
		{
		}

		private IRepository _repository;

		#region DeleteRepositoryJob Props

		public new DeleteRepositoryJobRequest Request
		{
			get { return (DeleteRepositoryJobRequest) base.Request; }
		}

		public Guid RepositoryId
		{
			get { return Request.RepositoryId; }
		}

		#endregion

		#region Template method impl

		protected override Action JobActionInternal
		{
			get { return DoJob; }
		}

		protected override void InitializeJobInternal()
		{
			// Scans the values for a matching Id; a miss throws ArgumentException with a localized
			// message during initialization.
			_repository = RepositoriesProvider.AllRepositories.Values.FirstOrDefault(repository => repository.Id == RepositoryId);
			if (_repository == null)
			{
				string exceptionMessage = SafeFormatter.Format(RepositoriesLocalization.Culture, RepositoriesLocalization.RepositoryWithSpecifiedIdDoesNotExist, Request.RepositoryId);
				throw new ArgumentException(exceptionMessage);
			}
			
			// For O3E or Phantom with both DeleteContainers and DeleteRepositoryContent false, the
			// summary uses the disconnect text; any other combination or type is worded as a
			// delete.
			if ((_repository.RepositoryType == RepositoryType.O3E || _repository.RepositoryType == RepositoryType.Phantom) &&
			    !Request.DeleteContainers && !Request.DeleteRepositoryContent)
				Summary = SafeFormatter.Format(RepositoriesLocalization.Culture, RepositoriesLocalization.DisconnectRepository, _repository.Name);
			else
				Summary = SafeFormatter.Format(RepositoriesLocalization.Culture, RepositoriesLocalization.DeleteRepository, _repository.Name);
		}

		protected override void JobTaskContinuation(Task antecedent)
		{
			try
			{
				//Agents which have existing recovery points only for deleted repository
				//are deleted from core machine
				IReadOnlyDictionary<Guid, IRecoveryPointsOnlyAgent> recoveryPointsOnlyAgents = AgentsProvider.RecoveryPointsOnlyAgents;
				// Each recovery-points-only agent is checked against the repository this job
				// processed.
				foreach (IRecoveryPointsOnlyAgent recoveryPointsOnlyAgent in recoveryPointsOnlyAgents.Values)
				{
					IRecoveryPointsDictionary<IRecoveryPoint> recoveryPoints = RecoveryPointsProvider.QueryRecoveryPoints(recoveryPointsOnlyAgent.Id, true, true);
					AgentInfo info = recoveryPointsOnlyAgent.GetInfo();
					// Because && binds tighter than ||, an agent is removed when it has no
					// recovery points at all, or when every point lies in this repository and its
					// primary or secondary repository id is this one.
					if (!recoveryPoints.Any() || recoveryPoints.All(x => x.Value.RepositoryId == RepositoryId) && ((info.RepositoryId == RepositoryId || info.SecondaryRepositoryId == RepositoryId)))
					{
						// Protection settings are deleted before the agent is removed from the
						// agents storage.
						recoveryPointsOnlyAgent.Configuration.ProtectionSettings.Delete();
						((IAgentsStorage)AgentsProvider).Remove(recoveryPointsOnlyAgent);
					}
				}
			}
			finally
			{
				// Placed in finally so the base continuation still runs when the agent cleanup
				// throws.
				base.JobTaskContinuation(antecedent);
			}
		}

		#endregion

		private void DoJob()
		{
			Phase = SafeFormatter.Format(RepositoriesLocalization.Culture, RepositoriesLocalization.CancellingAllActiveRepositoryTasks, _repository.Name);
			// Other active jobs on this repository are cancelled before deletion starts, passing
			// this job's creation time and a DeleteRepositoryJob type filter to the helper.
			RepositoryJobHelper.CancelAllActiveRepositoryJobs(_repository.Id, CreationTime, JobIs.OfType<DeleteRepositoryJob>());

			Phase = SafeFormatter.Format(RepositoriesLocalization.Culture, RepositoriesLocalization.DeletingRepository, _repository.Name);
			if (_repository.RepositoryType == RepositoryType.O3E)
			{
				try
				{
					O3ERepositoryService.Delete(_repository.Id, Request.DeleteRepositoryContent, Request.DeleteContainers);
				}
				catch (O3EException exception)
				{
					// The O3E error code goes into the localized message and the original
					// exception is kept as the inner exception.
					string message = SafeFormatter.Format(O3ELocalization.Culture, O3ELocalization.DeleteRepositoryFailsWithO3EException, exception.ErrorCode);
					throw new RepositoryException(message, exception);
				}
			}
			else if (_repository.RepositoryType == RepositoryType.Phantom)
			{
				try
				{
					O3EPhantomRepositoryService.Delete(_repository.Id, Request.DeleteRepositoryContent, Request.DeleteContainers);
				}
				catch (O3EException exception)
				{
					string message = SafeFormatter.Format(O3ELocalization.Culture, O3ELocalization.DeleteRepositoryFailsWithO3EException, exception.ErrorCode);
					throw new RepositoryException(message, exception);
				}
			}
			else
			{
				try
				{
					// Any type other than O3E or Phantom is cast with as to IDvmRepository and
					// deleted through the DVM service.
					DvmRepositoryService.DeleteRepository(_repository as IDvmRepository);
				}
				finally
				{
					// A RepositoryUnavailableException from writing the configuration is swallowed
					// so it does not replace an exception from the delete itself.
					try
					{
						//Deleting the repository in DVM, writes the configuration even if the deletion fails
						DvmRepositoryService.WriteRepositoriesConfiguration();
					}
					catch (RepositoryUnavailableException) { }
				}
			}
		}
	}
}
