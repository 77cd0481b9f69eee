/*
 * Manages the life cycle of agents replicated onto this core from a master core: adding them,
 * preparing one for failover, converting it into a failover agent reached at a new address, and
 * converting it back (failback). Preparation validates on the caller's thread, then runs in a
 * background task that cancels this agent's replication jobs and marks it pending failover. The
 * pending-agent set is shared between validation, the lock and the task's cleanup. Conversion
 * requires that preparation to have finished, since MakeReplicatedAgentFailover accepts only an
 * agent of type PendingFailover.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.Configuring;
using Replay.Core.Contracts.Events;
using Replay.Core.Contracts.Events.EventDefinitions.Replication.Configuration;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Contracts.Replication;
using Replay.Core.Contracts.Replication.Status;
using Replay.Core.Contracts.Replication.VolumeImage;
using Replay.Core.Implementation.Diagnostics;
using Replay.Core.Implementation.Replication.Jobs;
using Replay.Core.Implementation.Transfer;
using Replay.Common.Containers.Implementation.Collections;
using Replay.Common.WhiteLabeling.Contracts;
using Replay.ServiceHost.Implementation.Services;
using Replay.Logging;
using Replay.Localization.Base.Contracts;

namespace Replay.Core.Implementation.Agents
{
    /// <summary>
    /// Each conversion removes the registered agent and adds a newly built one under the same id,
    /// carrying over its protection settings and configuration.
    /// </summary>
    [SuppressMessage("Microsoft.Design", "CA1063:ImplementIDisposableCorrectly", Justification = "Implemented correctly.")]
    public class ReplicatedAgentsService : BaseService, IReplicatedAgentsService
    {
        /// <summary>
        /// Ids of agents whose failover preparation is in progress. They are added under lock in
        /// PrepareReplicatedAgentToFailover and removed when its task ends.
        /// ValidateConvertOpportunity rejects any id found here.
        /// </summary>
        private readonly ConcurrentList<Guid> _pendingFailoverAgents = new ConcurrentList<Guid>();
        private readonly IAgentsServiceImplementation _agentsServiceImplementation;
        private readonly IAgentsProvider _agentsProvider;
        private readonly IAgentsValidationHelperInternal _agentsValidationHelper;
        private readonly IAgentFactory _agentFactory;
        private readonly IAgentsServiceEventsRaiser _agentsServiceEventsRaiser;
        private readonly IRemoteCoresProvider _remoteCoresProvider;
        private readonly IVolumeImageReplicationSessionManager _replicationSessionManager;
        private readonly IRecoveryPointsProvider _recoveryPointsProvider;
        private readonly IBackgroundJobsProvider _backgroundJobsProvider;
        private readonly IAgentNotFoundExceptionFactory _agentNotFoundExceptionFactory;
        private readonly IAgentDisplayNameComposer _agentDisplayNameComposer;
        private readonly IWhiteLabelingService _whiteLabelingService;
        private readonly IEventGenerator _eventGenerator;

        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

        /// <summary>
        /// Stores the collaborators as given; none is checked for null here.
        /// </summary>
        public ReplicatedAgentsService(IAgentsServiceImplementation agentsServiceImplementation, IAgentsProvider agentsProvider,
            IAgentsValidationHelperInternal agentsValidationHelperInternal, IAgentFactory agentFactory, IRemoteCoresProvider remoteCoresProvider,
            IVolumeImageReplicationSessionManager replicationSessionManager, IRecoveryPointsProvider recoveryPointsProvider,
            IBackgroundJobsProvider backgroundJobsProvider, IAgentNotFoundExceptionFactory agentNotFoundExceptionFactory,
            IAgentDisplayNameComposer agentDisplayNameComposer, IAgentsServiceEventsRaiser agentsServiceEventsRaiser,
            IWhiteLabelingService whiteLabelingService, IEventGenerator eventGenerator)
        {
            _agentsServiceImplementation = agentsServiceImplementation;
            _agentsProvider = agentsProvider;
            _agentsValidationHelper = agentsValidationHelperInternal;
            _agentFactory = agentFactory;
            _remoteCoresProvider = remoteCoresProvider;
            _replicationSessionManager = replicationSessionManager;
            _recoveryPointsProvider = recoveryPointsProvider;
            _backgroundJobsProvider = backgroundJobsProvider;
            _agentNotFoundExceptionFactory = agentNotFoundExceptionFactory;
            _agentDisplayNameComposer = agentDisplayNameComposer;
            _agentsServiceEventsRaiser = agentsServiceEventsRaiser;
            _whiteLabelingService = whiteLabelingService;
            _eventGenerator = eventGenerator;
        }

        /// <summary>
        /// The composed display name (agent id, requested name and the source core's host name) is
        /// what gets validated and logged, while the replication settings keep the uncomposed name.
        /// </summary>
        public IReplicatedAgent AddReplicatedAgent(AgentProtectionSettings agentProtectionSettings, Guid agentId, RemoteCoreSummaryInfo coreInfo,
            Guid repositoryId, bool enableSafeDataStoring)
        {
            _logger.Debug("Adding replicated agent '{0}' with display name '{1}'", agentId, agentProtectionSettings.DisplayName);

            var replicatedAgentDisplayName = _agentDisplayNameComposer.ComposeReplicatedAgentDisplayName(agentId,
                agentProtectionSettings.DisplayName, coreInfo.HostName);

            _agentsValidationHelper.ValidateReplicatedAgentCreationParameters(agentId, replicatedAgentDisplayName,
                repositoryId);

            // Runs only after validation succeeds, so a rejected request leaves any
            // recovery-points-only configuration for this id in place.
            _agentsServiceImplementation.RemoveRecoveryPointsOnlyAgentConfig(agentId);

            // The factory result is cast directly, so a non-replicated agent would fail here with
            // InvalidCastException before anything is registered.
            var agent = (IReplicatedAgent)_agentFactory.Create(agentId, agentProtectionSettings, null);

            agent.Configuration.ProtectionSettings.Set(agentProtectionSettings);
            agent.Configuration.ReplicationSettings.Change(config =>
            {
                config.ReplicatedAgentName = agentProtectionSettings.DisplayName;
                config.RemoteCoreSummaryInfo = coreInfo;

            }, true);
            agent.SetReplicatedAgentRepository(repositoryId);
            agent.SetAgentDataStoreStatus(enableSafeDataStoring);
            _agentsServiceImplementation.AddAgent(agent, false);

            // This event is built from the agent id alone, unlike the conversion events, which use
            // GetAgentReplicationEventDetailsInfo.
            _eventGenerator.GenerateEvent<AddAgentToRemoteMasterCoreEvent, AgentReplicationEventDetailsInfo>(new AgentReplicationEventDetailsInfo(agentId));

            _logger.Debug("Successfully added agent '{0}'", replicatedAgentDisplayName);

            return agent;
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes",
            Justification = "No matter what is occurred, it should be safe")]
        public Task PrepareReplicatedAgentToFailover(Guid coreId, Guid agentId, bool ignoreReplication)
        {
            var agent = _agentsProvider.ReplicatedAgents[agentId];

            // Read once before the task starts. The same value decides both whether validation
            // rejects the call and whether jobs are cancelled later.
            var isReplicationRunning = IsReplicationRunning(coreId, agent.Id);

            ValidateConvertOpportunity(agent, ignoreReplication, isReplicationRunning);

            // ValidateConvertOpportunity already checked the set, but two callers could both pass
            // that check; the lock makes the check and the add one step among callers of this
            // method.
            lock (_pendingFailoverAgents)
            {
                if (!_pendingFailoverAgents.Contains(agent.Id))
                {
                    _pendingFailoverAgents.Add(agent.Id);
                }
                else
                {
                    throw new InvalidOperationException(SafeFormatter.Format(AgentsLocalization.Culture, AgentsLocalization.AgentPreparingForConversion,
                   _whiteLabelingService.WhiteLabelingInfo.AgentProductName, agent.DisplayName));
                }
            }

            _logger.Debug("Preparing a replicated agent '{0}' to failover", agentId);

            var task = Task.Factory.StartNew(() =>
            {
                try
                {
                    _eventGenerator.GenerateEvent<AgentReplicationStartedFailoverSlaveCoreEvent, AgentReplicationEventDetailsInfo>(
                            GetAgentReplicationEventDetailsInfo(agent));
                    // Jobs are cancelled only if replication was seen running at call time, which
                    // with ignoreReplication false would already have been rejected.
                    if (isReplicationRunning)
                    {
                        CancelAndWaitReplicationJobs(agent, coreId);
                    }
                    SetPendingFailoverAgent(agent);

                }
                catch (Exception exception)
                {
                    _logger.ErrorException(exception, "Exception occurred during preparing replicated agent '{0}' to failover", agent.DisplayName);
                    var eventDetails = GetAgentReplicationEventDetailsInfo(agent);
                    eventDetails.ErrorDetails = ExceptionBeautifier.CreateServerErrorForException(exception);
                    _eventGenerator.GenerateEvent<AgentReplicationFailedFailoverSlaveCoreEvent, AgentReplicationEventDetailsInfo>(eventDetails);
                }
                finally
                {
                    // Runs on success and failure alike, so the agent can be prepared again after
                    // a failure; after success the PendingFailover type check blocks a second
                    // preparation instead.
                    _pendingFailoverAgents.Remove(agent.Id);
                }
            });

            return task;
        }

        public IFailoverAgent MakeReplicatedAgentFailover(Guid agentId, IPAddress address, int port)
        {
            _logger.Debug("Converting a replicated agent '{0}' to a failover agent", agentId);

            var replicatedAgent = _agentsProvider.ReplicatedAgents[agentId];

            // Only an agent whose preparation has completed may be converted.
            if (replicatedAgent.AgentType != AgentType.PendingFailover)
            {
                throw new InvalidOperationException(AgentsLocalization.AgentNotExpectingConversion);
            }

            _agentsServiceImplementation.Remove(replicatedAgent);

            var agentProtectionSettings = replicatedAgent.Configuration.ProtectionSettings.Get();
            var newAgentHostUriBuilder = new UriBuilder(agentProtectionSettings.HostUri)
            {
                Host = address.ToString(),
                Port = port
            };

            agentProtectionSettings.HostUri = newAgentHostUriBuilder.Uri;
            agentProtectionSettings.AgentType = AgentType.Failover;

            var agentProtectionConfiguration = replicatedAgent.Configuration.OfProtection.Get();
            // The settings now carry AgentType.Failover, and the result is cast to IFailoverAgent.
            var failoverAgent = (IFailoverAgent)CreateAndConfigureAgent(agentId, agentProtectionSettings, agentProtectionConfiguration);
            _agentsServiceImplementation.AddAgent(failoverAgent, false);
            _agentsServiceEventsRaiser.OnAgentConverted(failoverAgent);

            _logger.Info("Replicated agent '{0}' converted to a failover agent", agentId);
            // Event details come from the removed replicated agent instance, not from the new
            // failover agent.
            _eventGenerator.GenerateEvent<AgentReplicationFailoverSlaveCoreEvent, AgentReplicationEventDetailsInfo>(
                                            GetAgentReplicationEventDetailsInfo(replicatedAgent));

            return failoverAgent;
        }

        /// <summary>
        /// A pending-failover agent is reverted in place by clearing its flag. A true failover
        /// agent is rebuilt as a replicated agent using the host URI from the master core.
        /// </summary>
        public IReplicatedAgent MakeFailedOverAgentFailback(Guid coreId, Guid agentId)
        {
            _logger.Debug("Converting a failover agent '{0}' to a replicated agent", agentId);

            var failedOverAgent = _agentsProvider.AllKnownAgents[agentId];
            var replicatedAgent = (IReplicatedAgent) failedOverAgent;

            if (failedOverAgent.AgentType == AgentType.PendingFailover)
            {
                replicatedAgent.SetPendingFailover(false);
                _agentsServiceEventsRaiser.OnAgentConverted(replicatedAgent);
                _eventGenerator.GenerateEvent<AgentReplicationFailbackSlaveCoreEvent, AgentReplicationEventDetailsInfo>(
                                            GetAgentReplicationEventDetailsInfo(replicatedAgent));
                return replicatedAgent;
            }

            // Any type other than PendingFailover or Failover is reported as not found rather than
            // as an invalid state.
            if (failedOverAgent.AgentType != AgentType.Failover)
            {
                throw _agentNotFoundExceptionFactory.CreateAgentNotFoundException<IAgent>(agentId, null);
            }

            // An agent with a running transfer job cannot be converted; the check comes before any
            // state changes.
            if (_backgroundJobsProvider.GetRunningJobs<TransferJob>(agentId).Any())
            {
                throw new AgentConversionException(AgentsLocalization.AgentPerformsTransferCannotBeConverted);
            }

            // The original host URI comes from the master core's copy of the agent, which undoes
            // the address change made during failover. The master core must be among the working
            // master cores; it is looked up before the agent is removed, so a failed lookup keeps it.
            var remoteAgentProtectionSettings = _remoteCoresProvider.WorkingMasterCores[replicatedAgent.ReplicatedFromCoreId]
                .FindReplicatedAgentById(agentId).GetInfo();

            _agentsServiceImplementation.Remove(failedOverAgent);

            var agentProtectionSettings = failedOverAgent.Configuration.ProtectionSettings.Get();
            var agentProtectionConfiguration = failedOverAgent.Configuration.OfProtection.Get();

            // The master core's URI is a string here; a malformed value throws UriFormatException
            // after the failover agent has already been removed.
            agentProtectionSettings.HostUri = new Uri(remoteAgentProtectionSettings.AgentInfo.HostUri);
            agentProtectionSettings.AgentType = AgentType.Replicated;

            // Keeps the failover agent's protection configuration but restores the replicated type
            // and the original address.
            var failbackAgent = (IReplicatedAgent)CreateAndConfigureAgent(agentId, agentProtectionSettings, agentProtectionConfiguration);
            _agentsServiceImplementation.AddAgent(failbackAgent, false);
            _agentsServiceEventsRaiser.OnAgentConverted(failbackAgent);

            _logger.Info("Failover agent '{0}' converted to a replicated agent", agentId);
            _eventGenerator.GenerateEvent<AgentReplicationFailbackSlaveCoreEvent, AgentReplicationEventDetailsInfo>(
                                            GetAgentReplicationEventDetailsInfo(failbackAgent));

            return failbackAgent;
        }

        /// <summary>
        /// Checks run in this order and the first failure throws: preparation already in progress,
        /// already pending failover, no recovery points, then replication running.
        /// </summary>
        private void ValidateConvertOpportunity(IReplicatedAgent agent, bool ignoreReplication, bool isReplicationRunning)
        {
            if (_pendingFailoverAgents.Contains(agent.Id))
            {
                throw new InvalidOperationException(SafeFormatter.Format(AgentsLocalization.Culture, AgentsLocalization.AgentPreparingForConversion,
                   _whiteLabelingService.WhiteLabelingInfo.AgentProductName, agent.DisplayName));
            }

            if (agent.AgentType == AgentType.PendingFailover)
            {
                throw new InvalidOperationException(AgentsLocalization.AgentPreparedForConversion);
            }

            if (!_recoveryPointsProvider.AgentHasRecoveryPoints(agent.Id))
            {
                throw new InvalidOperationException(AgentsLocalization.ReplicatedAgentDoesNotHaveAnyRecoverPoints);
            }

            // Both operands are plain bools, so the non-short-circuit & gives the same result as
            // &&. It throws only when ignoreReplication is false and replication is running; with
            // ignoreReplication true the call continues and the jobs are cancelled later.
            if (!ignoreReplication & isReplicationRunning)
            {
                throw new ReplicationIsRunningException(AgentsLocalization.AgentPerformsReplicationAndCannotBeConverted);
            }
        }

        /// <summary>
        /// Only active remote replication jobs for this agent from the given master core are
        /// affected; jobs from other master cores keep running.
        /// </summary>
        private void CancelAndWaitReplicationJobs(IReplicatedAgent agent, Guid coreId)
        {
            // ToList fixes the set, so the jobs that are cancelled are exactly the ones waited on.
            var replicationJobs = _backgroundJobsProvider.GetActiveJobs<IRemoteReplicationJob>()
                .Where(job => job.AgentId == agent.Id && job.MasterCoreId == coreId).ToList();

            // Every job is asked to cancel before any wait, so they wind down together rather than
            // one by one.
            replicationJobs.ForEach(job => job.Cancel());

            try
            {
                // With no matching jobs the array is empty and WaitAll returns at once.
                Task.WaitAll(replicationJobs.Select(job => job.Task).ToArray());
            }
            catch (AggregateException excpetion)
            {
                _logger.ErrorException(excpetion, "Exception occurred during waiting for job cancelation.");
            }
        }

        private void SetPendingFailoverAgent(IReplicatedAgent agent)
        {
            // Changes the agent's type to PendingFailover, which MakeReplicatedAgentFailover
            // requires and ValidateConvertOpportunity rejects.
            agent.SetPendingFailover(true);
            // Raises the same conversion notification that the full conversions raise.
            _agentsServiceEventsRaiser.OnAgentConverted(agent);
            _eventGenerator.GenerateEvent<AgentReplicationPendingFailoverSlaveCoreEvent, AgentReplicationEventDetailsInfo>(
                GetAgentReplicationEventDetailsInfo(agent));
        }

        /// <summary>
        /// Shared by failover and failback; the protection settings passed in already carry the
        /// target agent type and host URI.
        /// </summary>
        private IAgent CreateAndConfigureAgent(Guid agentId, AgentProtectionSettings agentProtectionSettings,
            AgentProtectionConfiguration agentProtectionConfiguration)
        {
            var agent = _agentFactory.Create(agentId, agentProtectionSettings, null);
            agent.Configuration.ProtectionSettings.Set(agentProtectionSettings);
            // The configuration goes through AdjustAndSet rather than Set, unlike the protection
            // settings on the line above.
            agent.Configuration.OfProtection.AdjustAndSet(agentProtectionConfiguration);
            return agent;
        }

        /// <summary>
        /// True if either the master core reports the agent replicating or this core has a volume
        /// image session for it. The master core is looked up in AllMasterCores, whereas failback
        /// requires it among WorkingMasterCores.
        /// </summary>
        private bool IsReplicationRunning(Guid coreId, Guid agentId)
        {
            return
                _remoteCoresProvider.AllMasterCores[coreId]
                    .FindReplicatedAgentById(agentId)
                    .IsRunningReplication || _replicationSessionManager.IsRunningForAgent(agentId);
        }

        /// <summary>
        /// Builds event details from the agent's summary; slave core host names are joined with
        /// commas, so hosts "a" and "b" give "a,b" and no slave cores give an empty string.
        /// </summary>
        private static AgentReplicationEventDetailsInfo GetAgentReplicationEventDetailsInfo(IAgent agent)
        {
            var summary = agent.GetInfoSummary();
            return new AgentReplicationEventDetailsInfo(summary.Id)
            {
                DisplayName = summary.DisplayName,
                RemoteMasterCoreName = summary.MasterCoreSummaryInfo.HostName,
                RemoteSlaveCoreName = string.Join(",", summary.SlaveCoreSummaryInfo.Select(s => s.HostName))
            };
        }
    }
}
