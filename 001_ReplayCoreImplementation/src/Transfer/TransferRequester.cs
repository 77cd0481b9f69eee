/*
 * Forces transfers for agents outside their schedule. It builds requests through the requests
 * factory and checks with VerifyAgent that the agent can be transferred, in every method except
 * ForceLogTruncation. Each request is then marked as forced, Forcing is raised, and a clone is
 * enqueued on the queue service. Single-request methods throw when verification fails, while
 * ForceAllTransfers collects the failures, drops the failing agents and enqueues the rest.
 * ResumeProtection only resumes protection for the agents named in the requests.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Replay.Localization.Base.Contracts;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.Clusters;
using Replay.Core.Contracts.Transfer;
using Replay.Common.Implementation.Utilities.CollectionAlgorithms;
using Replay.Common.WhiteLabeling.Contracts;
using Replay.Core.Implementation.Transfer.Queuing.Contracts;
using Replay.Core.Implementation.Transfer.Scheduling.Planning.Contracts;
using Replay.Common.Contracts.Transfer;

namespace Replay.Core.Implementation.Transfer
{
	public class TransferRequester : ITransferRequester
	{
		public event EventHandler<Common.Contracts.Utilities.EventArgs<TransferRequest>> Forcing;

		private readonly IAgentsProvider _agentsProvider;
		private readonly Queuing.Contracts.ITransferQueueService _queueServiceService;
		private readonly Scheduling.Planning.Contracts.ITransferRequestsFactory _transferRequestsFactory;
		private readonly Common.WhiteLabeling.Contracts.IWhiteLabelingService _whiteLabelingService;

		public TransferRequester(Common.WhiteLabeling.Contracts.IWhiteLabelingService whiteLabelingService,
			Scheduling.Planning.Contracts.ITransferRequestsFactory transferRequestsFactory, Queuing.Contracts.ITransferQueueService queueServiceService,
			IAgentsProvider agentsProvider)
		{
			_queueServiceService = queueServiceService;
			_agentsProvider = agentsProvider;
			_transferRequestsFactory = transferRequestsFactory;
			_whiteLabelingService = whiteLabelingService;
		}

		/// <summary>
		/// Builds a request limited to log truncation of the given targets, optionally tied to a
		/// nightly job transaction, and enqueues it without calling VerifyAgent.
		/// </summary>
		public ITransferQueueEntry ForceLogTruncation(IProtectedAgent agent,
			AgentProtectionGroupConfiguration protectionGroup, TargetComponentTypes target, Guid? nightlyJobTransactionId = null)
		{
			TransferRequest transferRequest = _transferRequestsFactory.Create(agent, protectionGroup.Id);
			transferRequest.NightlyJobTransactionId = nightlyJobTransactionId;
			transferRequest.LogTruncationTargets = target;
			return Force(transferRequest);
		}

		public TransferJobsInfo ForceAllTransfers(AgentIdsCollection agentIds, bool isBaseImage = false)
		{
			// An empty id list is rejected before any verification is done.
			if (agentIds.Count == 0)
			{
				throw new InvalidOperationException(
					string.Format(TransferLocalization.Culture, TransferLocalization.NoAgentsForTransfer));
			}
			var transferJobsInfo = new TransferJobsInfo()
			{
				ExceptionCollection = new TransferExceptionCollection()
			};

			// Walks backwards so that RemoveAt on a failing agent does not shift ids not yet
			// visited; the caller's collection is changed in place.
			for (int i = agentIds.Count - 1; i >= 0; i--)
			{
				try
				{
					VerifyAgent(agentIds[i]);
				}
				catch (InvalidOperationException ex)
				{
					var agent = _agentsProvider.AllKnownAgents[agentIds[i]];
					// Failures for VmMsft and VmMsftHost agents are dropped without being
					// reported, but every failing agent is still removed.
					if (agent.AgentType != AgentType.VmMsft && agent.AgentType != AgentType.VmMsftHost)
					{
						transferJobsInfo.ExceptionCollection.Add(ex);
					}
					agentIds.RemoveAt(i);
				}
			}
			// If every agent failed, nothing is enqueued and only the collected exceptions are
			// returned.
			if (agentIds.Any())
			{
				_queueServiceService.EnqueueTransfers(
					_transferRequestsFactory.CreateFor(
							agentIds
								.Where(_agentsProvider.ProtectedAgents.ContainsKey)
								.Select(x => _agentsProvider.ProtectedAgents[x]))
						.Apply(OnForcing)
						.Select(request =>
						{
							// The flag is set on the request before cloning, so the enqueued clone
							// carries it.
							request.IsBaseImage = isBaseImage;
							return request.Clone();
						}));
			}
			return transferJobsInfo;
		}

		public ITransferQueueEntry ForceTransfer(IProtectedAgent agent, AgentProtectionGroupConfiguration protectionGroup, bool isBaseImage)
		{
			// The request is built before verification, so a failing check throws with nothing
			// enqueued.
			TransferRequest transferRequest = _transferRequestsFactory.Create(agent, protectionGroup.Id);
			transferRequest.IsBaseImage = isBaseImage;
			VerifyAgent(transferRequest.AgentId);
			return this.Force(transferRequest);
		}

		public void ForceTransfers(IProtectedAgent agent, IEnumerable<AgentProtectionGroupConfiguration> protectionGroups)
		{
			// ToArray creates every request before the single VerifyAgent check, which covers all
			// protection groups of the one agent.
			TransferRequest[] requests = protectionGroups.Select(x => _transferRequestsFactory.Create(agent, x.Id)).ToArray();
			VerifyAgent(agent.Id);
			this.Force(requests);
		}

		public void ResumeProtection(IEnumerable<TransferRequest> requests)
		{
			foreach (var request in requests)
			{
				// Uses the ProtectedAgents indexer, so each request's agent is expected to be
				// protected.
				_agentsProvider.ProtectedAgents[request.AgentId].Configuration.OfProtection.ResumeProtection();
			}
		}

		public ITransferQueueEntry ForceCloudTransfer(IProtectedAgent agent,
			AgentProtectionGroupConfiguration protectionGroup, bool isBaseImage)
		{
			TransferRequest transferRequest = _transferRequestsFactory.Create(agent, protectionGroup.Id);
			transferRequest.IsBaseImage = isBaseImage;
			transferRequest.IsCloud = true;
			VerifyAgent(transferRequest.AgentId);
			return this.Force(transferRequest);
		}

		private void VerifyAgent(Guid agentId)
		{
			var agent = _agentsProvider.AllKnownAgents[agentId];
			// Agents reporting RecoveryPointsOnly pass without any of the checks below.
			if (agent.GetInfo().RecoveryPointsOnly)
			{
			}
			else
			{
				IProtectedAgent protectedAgent;

				if (!_agentsProvider.ProtectedAgents.TryGetValue(agentId, out protectedAgent))
				{
					throw new InvalidOperationException(
						Localization.Base.Contracts.SafeFormatter.Format(
							TransferLocalization.Culture, TransferLocalization.ForceTransferMachineIsNotProtected,
							_whiteLabelingService.WhiteLabelingInfo.AgentProductName, agent.DisplayName));
				}
				if (!protectedAgent.IsReachable())
				{
					throw new InvalidOperationException(
						Localization.Base.Contracts.SafeFormatter.Format(
							 TransferLocalization.Culture, TransferLocalization.ForceTransferMachineIsUnreachable,
							_whiteLabelingService.WhiteLabelingInfo.AgentProductName, agent.DisplayName));
				}
				// VmMsft and VmMsftHost agents cannot be forced one at a time; ForceAllTransfers
				// catches this exception type and drops them without reporting.
				if (protectedAgent.AgentType == AgentType.VmMsft || protectedAgent.AgentType == AgentType.VmMsftHost)
				{
					throw new InvalidOperationException(
						Localization.Base.Contracts.SafeFormatter.Format(
							 TransferLocalization.Culture, TransferLocalization.ForceTransferForAgentlessProtectedVMHostIsImpossible,
							_whiteLabelingService.WhiteLabelingInfo.AgentProductName, agent.DisplayName));
				}
				Version version = protectedAgent.LastKnownVersion;
				// For a cluster, the version checked is the lowest LastKnownVersion among its node
				// agents, so one old node blocks the transfer.
				var cluster = protectedAgent as IClusterAgent;
				if (cluster != null)
				{
					var nodes = cluster.ClusterNodeAgents;
					version = nodes.Min(m => m.LastKnownVersion);
				}
				// Throws when the version is below MinSupportedAgentVersion, unless it exactly
				// equals DevelopersEnvironmentVersion.
				if (Queuing.Implementation.TransferQueueService.DevelopersEnvironmentVersion != version && Queuing.Implementation.TransferQueueService.MinSupportedAgentVersion > version)
				{
					throw new InvalidOperationException(
						Localization.Base.Contracts.SafeFormatter.Format(
							TransferLocalization.Culture, TransferLocalization.AgentVersionIsNotSupported));
				}
			}
		}

		private ITransferQueueEntry Force(TransferRequest request)
		{
			// Marks and announces the original request before enqueueing a clone of it.
			this.OnForcing(request);
			return _queueServiceService.EnqueueTransfer(request.Clone());
		}

		private void Force(TransferRequest[] requests)
		{
			requests.ForEach(this.OnForcing);
			_queueServiceService.EnqueueTransfers(requests.Select(x => x.Clone()));
		}

		private void OnForcing(TransferRequest request)
		{
			// Every forced request is flagged here before any Forcing handler sees it.
			request.IsForced = true;
			if (this.Forcing != null)
			{
				this.Forcing(this, new Common.Contracts.Utilities.EventArgs<TransferRequest>(request));
			}
		}
	}
}
