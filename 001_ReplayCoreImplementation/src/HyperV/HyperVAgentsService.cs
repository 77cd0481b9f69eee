/*
 * Adds, validates and removes the Core's agents for Hyper-V servers, Hyper-V clusters, their
 * virtual machines and related SMB servers, and reports which servers each protected volume
 * depends on. Most public entry points check the registry in
 * `_agentsServiceImplementation.AgentsProvider` and active background jobs, then either queue a
 * background job request or create and register agents directly through `CreateAgent` and
 * `AddAgent`. Two lock objects make "look for an existing agent, else create one" a single step
 * for server agents and for cluster node agents. Related-server queries go from a server or
 * cluster agent down to its virtual machine agents and their volume files. Each volume is
 * classified as tied to the Hyper-V host, an SMB server or a CSV, and the resulting server entries
 * are merged by host name. SMB server agents are added either at once or, when the agent software
 * must first be push-installed, by a continuation on the deploy job.
 */
namespace Replay.Core.Implementation.HyperV
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Diagnostics.CodeAnalysis;
    using System.Linq;
    using System.Threading;
    using Replay.Common.Contracts;
    using Replay.Common.Contracts.CollectionAlgorithms;
    using Replay.Common.Contracts.CollectionDataContracts;
    using Replay.Common.Contracts.Metadata;
    using Replay.Common.Contracts.Metadata.Cluster;
    using Replay.Common.Contracts.Metadata.Storage;
    using Replay.Common.Contracts.Metadata.VolumeGroups;
    using Replay.Common.Contracts.Utilities;
    using Replay.Common.Contracts.Virtualization.HyperV;
    using Replay.Common.Contracts.Virtualization.HyperV.Protection;
    using Replay.Common.Contracts.WmiApi.Environment;
    using Replay.Common.Contracts.WmiApi.Services;
    using Replay.Common.Implementation.Utilities;
    using Replay.Common.WhiteLabeling.Contracts;
    using Replay.Core.Contracts;
    using Replay.Core.Contracts.Agents;
    using Replay.Core.Contracts.BackgroundJobs;
    using Replay.Core.Contracts.Configuring;
    using Replay.Core.Contracts.Events;
    using Replay.Core.Contracts.Events.EventDefinitions;
    using Replay.Core.Contracts.Events.EventDefinitions.Protection.Machines;
    using Replay.Core.Contracts.HyperV;
    using Replay.Core.Contracts.HyperV.Agents;
    using Replay.Core.Contracts.HyperV.RelatedServers;
    using Replay.Core.Contracts.PushInstall;
    using Replay.Core.Implementation.Agents;
    using Replay.Localization.Base.Contracts;
    using Replay.Logging;

    /// <inheritdoc cref="IHyperVAgentsService" />
    [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling", Justification = "Agree, but all functionality here must be here.")]
    [SuppressMessage("Microsoft.StyleCop.CSharp.NamingRules", "SA1305:FieldNamesMustNotUseHungarianNotation", Justification = "Nothing in this file uses hungarian notation")]
    public class HyperVAgentsService : IHyperVAgentsService
    {
        /// <summary>
        /// One logger is shared by every instance of the service.
        /// </summary>
        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

        /// <summary>
        /// Supplies the agent registry (`AgentsProvider`), agent creation and registration, and
        /// volume discovery; every add path goes through it.
        /// </summary>
        private readonly IAgentsServiceImplementation _agentsServiceImplementation;
        /// <summary>
        /// Used both to probe that an agent is reachable and to read its pairing and summary
        /// metadata.
        /// </summary>
        private readonly IAgentsConnectionHelper _agentsConnectionHelper;
        private readonly IBackgroundJobService _backgroundJobService;
        private readonly IWhiteLabelingService _whiteLabelingService;
        private readonly IPushInstallService _pushInstallService;
        private readonly IEventGenerator _eventGenerator;
        private readonly IAgentClientFactory _agentClientFactory;
        private readonly IHyperVService _hyperVService;

        /// <summary>
        /// Held across the lookup and the add in `CreateAndAddHyperVServerAgent`, so two concurrent
        /// requests for the same host URI cannot both miss the lookup and create duplicate server
        /// agents.
        /// </summary>
        private readonly object _createServerAgentLock = new object();
        /// <summary>
        /// Serializes whole `CreateAgentsForClusterNodes` calls, so the node agents created by one
        /// call and their rollback on failure do not interleave with another call's.
        /// </summary>
        private readonly object _createAgentsForNodesLock = new object();

        /// <summary>
        /// Initializes a new instance of the <see cref="HyperVAgentsService"/> class.
        /// </summary>
        /// <param name="agentsServiceImplementation">Agents service implementation.</param>
        /// <param name="agentsConnectionHelper">Agents connection helper</param>
        /// <param name="backgroundJobService"><see cref="IBackgroundJobService"/> implementation.</param>
        /// <param name="whiteLabelingService">White label service.</param>
        /// <param name="pushInstallService"><see cref="IPushInstallService"/> implementation.</param>
        /// <param name="eventGenerator"><see cref="IEventGenerator"/> implementation.</param>
        /// <param name="agentClientFactory"><see cref="IAgentClientFactory"/> implementation.</param>
        /// <param name="hyperVService"><see cref="IHyperVService"/> implementation.</param>
        public HyperVAgentsService(IAgentsServiceImplementation agentsServiceImplementation, IAgentsConnectionHelper agentsConnectionHelper, IBackgroundJobService backgroundJobService, IWhiteLabelingService whiteLabelingService, IPushInstallService pushInstallService, IEventGenerator eventGenerator, IAgentClientFactory agentClientFactory, IHyperVService hyperVService)
        {
            _agentsServiceImplementation = agentsServiceImplementation;
            _agentsConnectionHelper = agentsConnectionHelper;
            _backgroundJobService = backgroundJobService;
            _whiteLabelingService = whiteLabelingService;
            _pushInstallService = pushInstallService;
            _eventGenerator = eventGenerator;
            _agentClientFactory = agentClientFactory;
            _hyperVService = hyperVService;
        }

        /// <inheritdoc />
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "I need all")]
        public bool ValidateHyperVAgents(AgentDescriptor hyperVServerDescriptor, CancellationToken cancellationToken)
        {
            // Returns true only when the agent answers, its summary metadata describes a Hyper-V
            // server and, for a clustered node, every cluster node's agent service is running.
            AgentPairingCheckResult agentPairingCheckResult;
            try
            {
                // Any failure to connect is treated as "no agent installed", logged at debug level
                // only and reported as false rather than thrown.
                _agentsConnectionHelper.VerifyConnect(hyperVServerDescriptor, true, cancellationToken);
            }
            catch (Exception exc)
            {
                _logger.DebugException(exc, "There is no running agent on the '{0}'", hyperVServerDescriptor.HostName);
                return false;
            }

            // Unlike the connection probe, this call is outside the try block, so an exception
            // from the pairing check reaches the caller.
            agentPairingCheckResult = _agentsConnectionHelper.CheckAgentPairing(hyperVServerDescriptor, cancellationToken);

            // Missing summary or Hyper-V metadata means the machine is not usable as a Hyper-V
            // server agent.
            if (agentPairingCheckResult.AgentSummaryMetadata == null || agentPairingCheckResult.AgentSummaryMetadata.HyperVServerMetadata == null)
            {
                return false;
            }

            // The per-node check applies only when the caller flagged the descriptor as a cluster
            // node and the server itself reports being clustered; a standalone host skips it.
            if (hyperVServerDescriptor.MachineFlags.HasFlag(MachineFlags.ClusterNode) && agentPairingCheckResult.AgentSummaryMetadata.HyperVServerMetadata.IsClustered)
            {
                // The cluster metadata's node list is preferred; the Hyper-V server metadata's own
                // node list is the fallback when no cluster metadata came back.
                var clusterNodes = agentPairingCheckResult.AgentSummaryMetadata.ClusterMetadata != null
                    ? agentPairingCheckResult.AgentSummaryMetadata.ClusterMetadata.ClusterInfo.Nodes
                    : agentPairingCheckResult.AgentSummaryMetadata.HyperVServerMetadata.ClusterNodes;
                // One node whose agent service is not `Running` fails the whole validation; an
                // empty node list passes.
                if (clusterNodes.Any(x => x.AgentServiceState != State.Running))
                {
                    return false;
                }
            }

            return true;
        }

        /// <inheritdoc />
        public Guid StartAddHyperVServerAgentJob(AddHyperVServerRequest request)
        {
            // With a null id, `Guid.TryParse` fails and leaves `Guid.Empty`, so only the host URI
            // is checked against active delete jobs; the call throws if the server is being
            // unprotected.
            ValidateHyperVServer(null, request.Descriptor.HostUri);

            // The parallel VM protection count is read from the Hyper-V configuration on each
            // call, so a changed setting applies to the next queued job.
            var addAgentBackgroundJobRequest = new AddHyperVServerAgentAutoDeployJobRequest
            {
                AddHyperVServerRequest = request,
                ParallelProtectVirtualMachineJobsCount = _hyperVService.ReadConfiguration().ParallelProtectVirtualMachineJobsCount
            };

            // Only the job id is returned; the server agent and its VMs are added later by the
            // background job.
            return _backgroundJobService.PushJobToStart(addAgentBackgroundJobRequest).Id;
        }

        /// <inheritdoc />
        public IHyperVServerAgent AddHyperVServerAgent(AddAgentRequest request)
        {
            // Returns the already registered agent when one matches the host URI, so repeated
            // calls do not duplicate the server agent.
            IHyperVServerAgent hyperVServerAgent = CreateAndAddHyperVServerAgent(request);

            if (hyperVServerAgent.IsCluster)
            {
                // `ToArray` fixes the node list before any node agent is created; the underlying
                // query is lazy over the agent registry and would give a different list once new
                // node agents are registered.
                var nodes = GetUnprotectedClusterNodes(hyperVServerAgent).ToArray();
                if (nodes.Any())
                {
                    // Nodes are only added when at least one is unprotected; a failure there can
                    // delete this server agent as part of the rollback.
                    CreateAgentsForClusterNodes(hyperVServerAgent, request, nodes);
                }
            }

            return hyperVServerAgent;
        }

        /// <inheritdoc />
        public void ValidateHyperVVirtualMachineRequest(AddAgentRequest request)
        {
            // The cast to the internal interface throws `InvalidCastException` if the validation
            // helper does not implement it.
            var agentsValidationHelper = (IAgentsValidationHelperInternal)_agentsServiceImplementation.AgentsValidationHelper;
            // Only the display name is checked, against the agent id in the request descriptor.
            agentsValidationHelper.ValidateAgentDisplayName(request.Descriptor.Id, request.Descriptor.DisplayName);
        }

        /// <inheritdoc />
        public Guid AddHyperVVirtualMachineAgents(string hyperVServerAgentId, AddAgentRequestCollection virtualMachinesRequest)
        {
            // A null URI makes this check depend only on active delete jobs that involve the given
            // server id.
            ValidateHyperVServer(hyperVServerAgentId, null);
            // The id must parse as a GUID and be a registered Hyper-V server agent; no existence
            // check is made before this lookup.
            IHyperVServerAgent hyperVServerAgent = _agentsServiceImplementation.AgentsProvider.HyperVServerAgents[Guid.Parse(hyperVServerAgentId)];

            // The job request reuses the server's stored descriptor with auto deploy turned off,
            // carrying only the VMs to protect.
            var addAgentBackgroundJobRequest = new AddHyperVServerAgentAutoDeployJobRequest
            {
                AddHyperVServerRequest = new AddHyperVServerRequest
                {
                    Descriptor = hyperVServerAgent.Descriptor,
                    IsAutoDeployEnabled = false
                },
                ParallelProtectVirtualMachineJobsCount = _hyperVService.ReadConfiguration().ParallelProtectVirtualMachineJobsCount
            };

            // Each requested VM is protected by the same job.
            addAgentBackgroundJobRequest.AddHyperVServerRequest.VirtualMachinesToProtect.AddRange(virtualMachinesRequest);
            // Agent ids are taken from the machine GUID in each VM's host URI; they let
            // `InvolvesAgentId` match this job against the VMs, and a non-GUID id throws
            // `FormatException`.
            addAgentBackgroundJobRequest.AgentIds.AddRange(virtualMachinesRequest.Select(x => Guid.Parse(HyperVVMLocation.GetMachineIdFromLocation(x.Descriptor.HostUri))));

            return _backgroundJobService.PushJobToStart(addAgentBackgroundJobRequest).Id;
        }

        /// <inheritdoc />
        [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling", Justification = "ok")]
        public IHyperVVirtualMachineAgent AddHyperVVirtualMachineAgent(
            IHyperVServerAgent hyperVServerAgent,
            AddAgentRequest request,
            HyperVVirtualMachineSummary virtualMachineSummary,
            ProtectSmbServer protectSmbServerIfNeededDelegate)
        {
            // Adds one VM agent under a server agent, or returns an existing one, then sets its
            // protection groups and protects its volumes.
            _logger.Info("Adding vm agent '{0}' with id '{1}'...", request.Descriptor.DisplayName, request.Descriptor.Id);
            // First checks every registered VM agent whose id, as `Guid.ToString()` text
            // (lowercase with hyphens), equals the last segment of the request's host URI; a hit
            // is returned without any protection change.
            IHyperVVirtualMachineAgent virtualMachineAgent = _agentsServiceImplementation.AgentsProvider.HyperVVirtualMachineAgents.Values.FirstOrDefault(
               vm => vm.Id.ToString() == request.Descriptor.HostUri.Segments.Last()
                     && vm.ResourceType == VirtualMachineResourceType.VirtualMachine);

            // The existing agent's protection groups and volumes are left untouched.
            if (virtualMachineAgent != null)
            {
                return virtualMachineAgent;
            }

            // Second check: the machine GUID is parsed from the location and looked up only among
            // this server's VM agents.
            var virtualMachineId = Guid.Parse(HyperVVMLocation.GetMachineIdFromLocation(request.Descriptor.HostUri));
            if (hyperVServerAgent.VirtualMachineAgents.Any(vm => vm.Id == virtualMachineId))
            {
                _logger.Debug("Hyper-V virtual machine '{0}' has been already protected. Skipping.", request.Descriptor.DisplayName);
                return hyperVServerAgent.VirtualMachineAgents.Single(vm => vm.Id == virtualMachineId);
            }

            // The new agent is linked to its parent server before being registered with the agent
            // service.
            virtualMachineAgent = (IHyperVVirtualMachineAgent)_agentsServiceImplementation.CreateAgent(request);
            virtualMachineAgent.SetParentHyperVServerAgent(hyperVServerAgent);
            _agentsServiceImplementation.AddAgent(virtualMachineAgent, true);

            // TS2012 integration service suggests we need to re-get IC version from tracker 
            ((IHyperVVirtualMachineAgentClient)virtualMachineAgent.GetAgentClient()).ClearMetadata();

            // We need to update info that VSS is not running for VM
            virtualMachineAgent.ForceMetadataCacheUpdate();

            // At most one protection group is supported; `SingleOrDefault` throws when the request
            // holds more than one.
            var protectionGroup = request.AgentProtectionConfiguration.ProtectionGroups.SingleOrDefault();
            // With no group but default filling requested, an empty group is created, which the
            // next condition then fills with every available volume.
            if (protectionGroup == null && request.FillWithDefaultProtectionConfiguration)
            {
                protectionGroup = new AgentProtectionGroupConfiguration();
            }

            // A group with no volumes, or with any empty volume name, is replaced wholesale; e.g.
            // volumes ["", "C:"] are discarded and every available volume is used.
            if (protectionGroup != null && (!protectionGroup.VolumeNames.Any() || protectionGroup.VolumeNames.Any(volumeName => volumeName.IsNullOrEmpty())))
            {
                // Volume groups available for protection are read for the request's descriptor and
                // flattened into one volume list.
                VolumeGroupsCollection volumeGroups = ((IAgentsServiceImplementation)_agentsServiceImplementation).GetAgentVolumeGroupsAvailableForProtection(request.Descriptor);
                protectionGroup.VolumeNames = new AgentVolumeCollection(volumeGroups.SelectMany(vg => vg.Volumes.Select(v => new AgentVolume(v.Name))));

                // Metadata is taken from the agent's cache; its related remote servers are what
                // the SMB delegate receives.
                var hyperVVmMetadata = virtualMachineAgent.GetCachedMetadata(true) as AgentMetadataHyperVVirtualMachine;
                // The caller's delegate runs before the protection groups are written, with the
                // VM's related remote servers and current storage configuration.
                protectSmbServerIfNeededDelegate(
                    virtualMachineAgent.Descriptor,
                    hyperVVmMetadata.RelatedRemoteServers,
                    virtualMachineAgent.Configuration.OfProtection.Get().StorageConfiguration);
                // Protection groups are replaced by a collection holding this group only when it
                // has volumes; otherwise an empty collection is stored.
                virtualMachineAgent.Configuration.OfProtection.Change(
                    s => 
                        {
                            var pg = new AgentProtectionGroupConfigurationCollection();
                            if (protectionGroup.VolumeNames.Any())
                            {
                                pg.Add(protectionGroup);
                            }

                            s.ProtectionGroups = pg;
                        },
                    true);
            }

            // Resource type and VM id come from the summary supplied by the caller, not from agent
            // metadata.
            virtualMachineAgent.ResourceType = virtualMachineSummary.ResourceType;
            virtualMachineAgent.VirtualMachineId = virtualMachineSummary.VirtualMachineId;
            // Owners are refreshed on the parent server agent after the new VM agent is added.
            hyperVServerAgent.UpdateOwners(CancellationToken.None);
            // With no group, because the request had none and default filling was off, no volumes
            // are protected.
            if (protectionGroup != null)
            {
                var volumes = new VolumeNameCollection(protectionGroup.VolumeNames);
                virtualMachineAgent.ProtectVolumes(volumes);
            }

            _logger.Info("Vm agent '{0}' with id '{1}' has been protected", virtualMachineAgent.DisplayName, virtualMachineAgent.Id);
            return virtualMachineAgent;
        }

        /// <inheritdoc />
        public void CreateAgentsForClusterNodes(IHyperVServerAgent hyperVServerAgent, AddAgentRequest request, IEnumerable<ClusterNode> nodesToProtect)
        {
            // Creates one server agent per cluster node as an all-or-nothing step: if any node
            // fails, agents created in this call are deleted and the exception is rethrown.
            lock (_createAgentsForNodesLock)
            {
                // Holds the agents created by this call so the catch block can delete them.
                var newAgents = new List<IHyperVServerAgent>();
                try
                {
                    foreach (var node in nodesToProtect)
                    {
                        // Only `Up` nodes are accepted; any other state throws, which ends the
                        // loop and triggers the rollback below.
                        if (node.State == ClusterNodeState.Up)
                        {
                            // The request is cloned so the node-specific descriptor does not
                            // overwrite the caller's request.
                            var nodeRequest = request.Clone();

                            //// QA uses WMI credentials for connecting.
                            //// We shall not change an agent inner credentials
                            //// for uses them as metadata credentials for now.
                            nodeRequest.Descriptor = AgentDescriptor.GetHyperVClusterNodeDescriptor(
                                request.Descriptor.Credentials.UserName,
                                request.Descriptor.Credentials.PasswordDecrypted,
                                null,
                                node.Name,
                                (uint)request.Descriptor.HostUri.Port);

                            // May return an agent already registered for that host instead of a
                            // new one.
                            var newAgent = CreateAndAddHyperVServerAgent(nodeRequest);
                            newAgents.Add(newAgent);
                        }
                        else
                        {
                            string message = SafeFormatter.Format(HyperVLocalization.Culture, HyperVLocalization.ClusterServiceInvalidState, node.State.ToString(), node.Name);
                            throw new InvalidOperationException(message);
                        }
                    }
                }
                catch (Exception exc)
                {
                    // Rollback: delete this call's node agents, then the cluster agent if there is
                    // one.
                    _logger.Error("Protection of one of nodes has been failed. Previously protected nodes will be unprotected", exc);
                    newAgents.ForEach(agent => agent.Delete());
                    var hyperVClusterAgent = hyperVServerAgent.ClusterAgent;

                    if (hyperVClusterAgent != null)
                    {
                        hyperVClusterAgent.Delete();
                    }
                    else
                    {
                        // Without a cluster agent, the server agent is deleted unless it still
                        // owns cluster virtual machine agents.
                        if (!hyperVServerAgent.VirtualMachineAgents.Any(vm => vm.ResourceType == VirtualMachineResourceType.ClusterVirtualMachine))
                        {
                            hyperVServerAgent.Delete();
                        }
                    }

                    // `throw;` keeps the original exception and stack trace for the caller.
                    throw;
                }
            }
        }

        /// <inheritdoc />
        public IEnumerable<ClusterNode> GetUnprotectedClusterNodes(IHyperVServerAgent hyperVServerAgent, HyperVServerSummary summary = null)
        {
            // Without a supplied summary, the cached summary metadata is used and fetched live
            // only when the cache is empty, without cancellation.
            if (summary == null)
            {
                var summaryMetadata = hyperVServerAgent.GetCachedSummaryMetadata() ?? hyperVServerAgent.GetSummaryMetadata(CancellationToken.None);
                summary = summaryMetadata.HyperVServerMetadata;
            }

            // Nodes come from the Hyper-V server metadata's node list.
            var clusterNodes = summary.ClusterNodes;
            // Server agents sharing this agent's `ParentClusterId` count as protected nodes,
            // matched by display name.
            var protectedNodesNames = _agentsServiceImplementation.AgentsProvider.HyperVServerAgents.Values
                                                                  .Where(x => x.ParentClusterId == hyperVServerAgent.ParentClusterId)
                                                                  .Select(x => x.DisplayName.ToUpperInvariant());
            // Names are compared upper-cased with the invariant culture, so node "hv-01" counts as
            // protected by agent "HV-01"; the result is lazy and reads the registry each time it
            // is enumerated.
            return clusterNodes.Where(x => !protectedNodesNames.Contains(x.Name.ToUpperInvariant()));
        }

        /// <inheritdoc />
        [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling", Justification = "It's ok for one method")]
        public AddAgentsResponse AddSmbAgents(string relatedAgentId, StringCollection smbHostNames, CancellationToken cancellationToken)
        {
            // The response always carries a summary collection; per-host failures are gathered in
            // `exceptions` and not thrown.
            var response = new AddAgentsResponse { AgentInfoSummaryCollection = new AgentInfoSummaryCollection() };
            var exceptions = new List<Exception>();

            IProtectedAgent agent;
            // `Guid.Parse` throws `FormatException` for a malformed id before the lookup runs.
            if (!_agentsServiceImplementation.AgentsProvider.ProtectedAgents.TryGetValue(Guid.Parse(relatedAgentId), out agent))
            {
                string exceptionMessage = SafeFormatter.Format(
                    AgentsLocalization.Culture,
                    AgentsLocalization.AgentIsNotExist,
                    _whiteLabelingService.WhiteLabelingInfo.AgentProductName,
                    relatedAgentId);
                // An unknown related agent produces a single error and a failure event, and no
                // host is attempted.
                exceptions.Add(new AgentNotFoundException(exceptionMessage));
                response.Error = ComposeServerError(exceptions);

                _eventGenerator.GenerateEvent(
                    typeof(SmbServerAgentProtectionFailedEvent),
                    new EventDetailsInfo { ErrorDetails = response.Error });

                return response;
            }

            // Each host is tried on its own; a failure adds an exception and an event inside
            // `TryAddSmbAgent` and the loop continues.
            foreach (var smbHostName in smbHostNames)
            {
                IAgent smbAgent;
                // The related agent's descriptor and storage configuration supply credentials,
                // port, repository and encryption key for the SMB agent.
                if (TryAddSmbAgent(
                    smbHostName, 
                    agent.Descriptor, 
                    agent.Configuration.OfProtection.Get().StorageConfiguration, 
                    exceptions, 
                    out smbAgent, 
                    cancellationToken))
                {
                    response.AgentInfoSummaryCollection.Add(smbAgent.GetInfoSummary());
                }
            }

            // One error is returned as is and several are wrapped in an `AggregateException`.
            if (exceptions.Any())
            {
                response.Error = ComposeServerError(exceptions);
            }

            return response;
        }

        /// <inheritdoc />
        public DeleteAgentsResponse DeleteSmbAgents(StringCollection smbServerAgentIds)
        {
            var response = new DeleteAgentsResponse();
            var exceptions = new List<Exception>();

            // Ids not found in the registry are skipped without any error.
            foreach (var smbAgentId in smbServerAgentIds)
            {
                IProtectedAgent agent;
                if (_agentsServiceImplementation.AgentsProvider.ProtectedAgents.TryGetValue(Guid.Parse(smbAgentId), out agent))
                {
                    // Only agents carrying the `RelatedSmbServerNode` flag, the flag
                    // `TryAddSmbAgent` sets, may be deleted here; others produce an error and a
                    // failure event.
                    if (agent.MachineFlags.HasFlag(MachineFlags.RelatedSmbServerNode))
                    {
                        agent.Delete();
                    }
                    else
                    {
                        var relateSmbAgentIsNotRemovableException = new InvalidOperationException(
                            SafeFormatter.Format(
                                AgentsLocalization.Culture,
                                AgentsLocalization.CannotDeleteSmbServerAgent,
                                agent.DisplayName,
                                _whiteLabelingService.WhiteLabelingInfo.CoreProductName,
                                _whiteLabelingService.WhiteLabelingInfo.AgentProductName));

                        exceptions.Add(relateSmbAgentIsNotRemovableException);

                        _eventGenerator.GenerateEvent(
                            typeof(SmbServerAgentRemovingFromProtectionFailedEvent),
                            new EventDetailsInfo { ErrorDetails = new WCFClientBase.ServerError(relateSmbAgentIsNotRemovableException) });
                    }
                }
            }

            if (exceptions.Any())
            {
                // Unlike `ComposeServerError`, this always wraps the errors in an
                // `AggregateException`, even when there is only one.
                response.Error = new WCFClientBase.ServerError(new AggregateException(exceptions));
            }

            return response;
        }

        /// <inheritdoc />
        public Guid AddUnprotectedHyperVClusterNodes(string hyperVClusterAgentId)
        {
            IHyperVClusterAgent hyperVClusterAgent;
            // A malformed id throws `FormatException`; an unknown one throws
            // `AgentNotFoundException`.
            if (!_agentsServiceImplementation.AgentsProvider.HyperVClusterAgents.TryGetValue(Guid.Parse(hyperVClusterAgentId), out hyperVClusterAgent))
            {
                throw new AgentNotFoundException();
            }

            // The cluster agent reports which nodes still need protection.
            var nodesToProtect = hyperVClusterAgent.GetClusterNodesRequiredForProtect();
            if (!nodesToProtect.Any())
            {
                // `Guid.Empty` signals that no job was queued.
                return Guid.Empty;
            }

            // The descriptor is built from the first node's name only, reusing the cluster's
            // credentials and port; the other nodes are not named in the request.
            var nodeDescriptor = AgentDescriptor.GetHyperVClusterNodeDescriptor(
                hyperVClusterAgent.Descriptor.Credentials.UserName,
                hyperVClusterAgent.Descriptor.Credentials.PasswordDecrypted,
                null,
                nodesToProtect.First().Name,
                (uint)hyperVClusterAgent.Descriptor.HostUri.Port);

            // The node request inherits the cluster's auto-protect, pause and schedule settings
            // and its protection configuration.
            var settings = hyperVClusterAgent.Configuration.HyperVServerProtectionSettings.Get();
            var protectionConfiguration = hyperVClusterAgent.Configuration.OfProtection.Get();
            var request = new AddHyperVServerAgentAutoDeployJobRequest
            {
                AddHyperVServerRequest = new AddHyperVServerRequest
                {
                    Descriptor = nodeDescriptor,
                    IsAutoProtectionEnabled = settings.IsAutoProtectEnabled,
                    AutoProtectionPauseConfiguration = settings.AutoProtectedPauseConfiguration,
                    AutoProtectionScheduleConfiguration = settings.AutoProtectedTransferScheduleConfiguration,
                    AgentProtectionConfiguration = protectionConfiguration
                },
                ParallelProtectVirtualMachineJobsCount = _hyperVService.ReadConfiguration().ParallelProtectVirtualMachineJobsCount
            };

            return _backgroundJobService.PushJobToStart(request).Id;
        }

        /// <inheritdoc />
        public Guid ProtectSharedVirtualDisks(string hyperVClusterAgentId, HyperVSharedVhdxCollection sharedVirtualDisks)
        {
            IHyperVClusterAgent hyperVClusterAgent;
            if (!_agentsServiceImplementation.AgentsProvider.HyperVClusterAgents.TryGetValue(Guid.Parse(hyperVClusterAgentId), out hyperVClusterAgent))
            {
                throw new AgentNotFoundException();
            }

            // Disks already in an active protect job are dropped; when all are dropped no job is
            // queued and `Guid.Empty` is returned.
            var requestedDisks = ExcludeDisksBeingInActiveJobs(sharedVirtualDisks, ActionType.Protect);
            if (!requestedDisks.Any())
            {
                return Guid.Empty;
            }

            // VHD Set disks are rejected with `NotSupportedException` before the SMB check runs.
            ThrowIfProtectingVhdSet(requestedDisks);
            // Every possible owner host of the requested disks must already be a protected agent,
            // or an `InvalidOperationException` lists the missing ones.
            ThrowIfRelatedSmbServerNotProtected(hyperVClusterAgent, requestedDisks.Select(requestedDisk => requestedDisk.VirtualDiskId));

            var settings = hyperVClusterAgent.Configuration.HyperVServerProtectionSettings.Get();
            // The job works on the cluster's own descriptor with auto deploy off and does not
            // protect SMB servers itself, since the previous check already requires them to be
            // protected.
            var request = new AddHyperVServerAgentAutoDeployJobRequest
            {
                AddHyperVServerRequest = new AddHyperVServerRequest
                {
                    Descriptor = hyperVClusterAgent.Descriptor,
                    IsAutoProtectionEnabled = settings.IsAutoProtectEnabled,
                    AutoProtectionPauseConfiguration = settings.AutoProtectedPauseConfiguration,
                    AutoProtectionScheduleConfiguration = settings.AutoProtectedTransferScheduleConfiguration,
                    AgentProtectionConfiguration = hyperVClusterAgent.Configuration.OfProtection.Get(),
                    IsAutoDeployEnabled = false
                },
                ProtectRelatedSmbServers = false,
                ParallelProtectVirtualMachineJobsCount = _hyperVService.ReadConfiguration().ParallelProtectVirtualMachineJobsCount
            };

            request.AddSharedVirtualDisks.AddRange(requestedDisks);
            return _backgroundJobService.PushJobToStart(request).Id;
        }

        /// <inheritdoc />
        public Guid RemoveSharedVirtualDisks(string hyperVClusterAgentId, HyperVSharedVhdxCollection sharedVirtualDisks, bool keepTrackingChanges)
        {
            // No cluster agent lookup happens here; if every disk is already being unprotected,
            // `Guid.Empty` is returned before the id is parsed.
            var requestedDisks = ExcludeDisksBeingInActiveJobs(sharedVirtualDisks, ActionType.Unprotect);
            if (!requestedDisks.Any())
            {
                return Guid.Empty;
            }

            var request = new RemoveSharedVirtualDisksJobRequest
            {
                SharedVirtualDisks = requestedDisks,
                AgentIds = new AgentIdsCollection { Guid.Parse(hyperVClusterAgentId) },
                KeepTrackingChanges = keepTrackingChanges
            };

            return _backgroundJobService.PushJobToStart(request).Id;
        }

        /// <inheritdoc />
        public HyperVVirtualMachinesRelatedServers GetHyperVServerRelatedServers(RelatedServersRequest request)
        {
            var serverRelatedServers = new HyperVVirtualMachinesRelatedServers();

            IProtectedAgent hyperVServerAgentBase;
            // An unknown agent, or one flagged as neither cluster nor VM host, gives an empty
            // result rather than an error.
            if (!_agentsServiceImplementation.AgentsProvider.ProtectedAgents.TryGetValue(request.AgentId, out hyperVServerAgentBase)
                || (!hyperVServerAgentBase.MachineFlags.HasFlag(MachineFlags.Cluster) && !hyperVServerAgentBase.MachineFlags.HasFlag(MachineFlags.VirtualMachineHost)))
            {
                return serverRelatedServers;
            }

            // Holds the host names of the related SMB servers for the server or cluster.
            var sharedVolume = new StringCollection();

            var hyperVServerAgent = hyperVServerAgentBase as IHyperVServerAgent;
            if (hyperVServerAgent != null)
            {
                sharedVolume = hyperVServerAgent.RelatedRemoteServers;
            }

            // If an agent implemented both interfaces, the cluster list would win because it is
            // assigned second.
            var hyperVClusterAgent = hyperVServerAgentBase as IHyperVClusterAgent;
            if (hyperVClusterAgent != null)
            {
                sharedVolume = hyperVClusterAgent.ClusterRelatedRemoteServers;
            }

            // Quick mode lists only the host-level SMB servers and does not walk volumes.
            if (!request.IncludeVolumesRelatedServersInfo)
            {
                foreach (string hostName in sharedVolume)
                {
                    AddServerInfo(null, hostName, serverRelatedServers.RelatedSmbServers);
                }

                return serverRelatedServers;
            }

            // Full mode collects VM agents from the server or cluster; a cluster also adds one
            // entry for its shared virtual disks.
            var virtualMachineAgents = new Collection<IHyperVVirtualMachineAgent>();

            if (hyperVServerAgent != null)
            {
                virtualMachineAgents.AddRange(hyperVServerAgent.VirtualMachineAgents);
            }

            if (hyperVClusterAgent != null)
            {
                virtualMachineAgents.AddRange(hyperVClusterAgent.VirtualMachineAgents);
                serverRelatedServers.VirtualMachineRelatedServersCollection.Add(GetSharedDisksRelatedServers(request, hyperVClusterAgent));
            }

            foreach (IHyperVVirtualMachineAgent hyperVVirtualMachineAgent in virtualMachineAgents)
            {
                // Each VM is queried with only its id, so the protected-agent path of
                // `GetHyperVVirtualMachineRelatedServers` handles it, with the caller's flags
                // passed through.
                serverRelatedServers.VirtualMachineRelatedServersCollection.Add(GetHyperVVirtualMachineRelatedServers(new RelatedServersRequest { AgentId = hyperVVirtualMachineAgent.Id, IncludeClusterNodesInfo = request.IncludeClusterNodesInfo, IncludeVolumesRelatedServersInfo = request.IncludeVolumesRelatedServersInfo }));
            }

            // The top-level SMB list merges the per-VM SMB entries, keeping only hosts in the
            // server or cluster list and one entry per host name.
            serverRelatedServers.RelatedSmbServers = UnifyServersInfo(serverRelatedServers.VirtualMachineRelatedServersCollection.SelectMany(r => r.RelatedSmbServers), sharedVolume);
            return serverRelatedServers;
        }

        /// <inheritdoc />
        public HyperVVirtualMachineRelatedServers GetHyperVVirtualMachineRelatedServers(RelatedServersRequest request)
        {
            // A protected VM agent is preferred; otherwise the VM is queried live through the
            // descriptors in the request; an empty result is the last fallback.
            return GetProtectedVirtualMachineRelatedServers(request) ?? GetVirtualMachineRelatedServers(request) ?? new HyperVVirtualMachineRelatedServers();
        }

        /// <inheritdoc />
        public static ServerInfoCollection UnifyServersInfo(IEnumerable<ServerInfo> serversInfo, IEnumerable<string> requestedHostNames)
        {
            // Groups entries by exact host name, drops groups whose name was not requested and
            // keeps the first entry of each; e.g. [A(x), A(y), B] with requested [A] gives [A(x)].
            var unifiedAgentsInfo = from info in serversInfo
                                    group info by info.HostName into g
                                    where requestedHostNames.Contains(g.Key)
                                    select g.First();

            return new ServerInfoCollection(unifiedAgentsInfo.ToList());
        }

        #region Private methods

        private HyperVVirtualMachineRelatedServers GetProtectedVirtualMachineRelatedServers(RelatedServersRequest request)
        {
            IHyperVVirtualMachineAgent virtualMachineAgentBase;
            // Returns null for an id that is not a registered VM agent, so the caller falls back
            // to the live query.
            if (!_agentsServiceImplementation.AgentsProvider.HyperVVirtualMachineAgents.TryGetValue(request.AgentId, out virtualMachineAgentBase))
            {
                return null;
            }

            var virtualMachineRelatedServers = new HyperVVirtualMachineRelatedServers { VirtualMachineAgentId = virtualMachineAgentBase.Id };

            var metadata = virtualMachineAgentBase.GetCachedMetadata(true) as AgentMetadataHyperVVirtualMachine;
            // Quick mode is used only when cached metadata exists; with no metadata the full
            // volume walk runs even in quick mode.
            if (!request.IncludeVolumesRelatedServersInfo && metadata != null)
            {
                foreach (string hostName in metadata.RelatedRemoteServers)
                {
                    AddServerInfo(null, hostName, virtualMachineRelatedServers.RelatedSmbServers);
                }

                return virtualMachineRelatedServers;
            }

            // The parent server gives the default host for volumes and, through its cluster agent,
            // the node list for CSV volumes.
            IHyperVServerAgent parentServerAgent = virtualMachineAgentBase.GetParentHyperVServerAgent();

            // Create descriptors for cluster nodes when request includes them
            var clusterNodesDescriptors = new List<AgentDescriptor>();
            // Node descriptors come from the cluster's active nodes and only when the request asks
            // for them; otherwise CSV volumes get no server entries.
            if (request.IncludeClusterNodesInfo && parentServerAgent.ClusterAgent != null && parentServerAgent.ClusterAgent.ActiveClusterNodes != null)
            {
                clusterNodesDescriptors = parentServerAgent.ClusterAgent.ActiveClusterNodes.Select(node => node.Descriptor).ToList();
            }

            // With null metadata, volumes are taken from the agent's protection groups instead of
            // metadata volumes.
            virtualMachineRelatedServers.VolumesRelatedServers
                    .AddRange(GetVolumesRelatedServers(metadata?.Volumes, (ProtectedAgent)virtualMachineAgentBase, parentServerAgent.Descriptor, clusterNodesDescriptors));

            var volumesServersInfo = virtualMachineRelatedServers.VolumesRelatedSmbServers.SelectMany(vrs => vrs.ServersInfoCollection);
            // Without metadata, the allowed host names come from the volume servers themselves,
            // passed through `NetworkHelper.UnifyAddresses`, so the filter in `UnifyServersInfo`
            // keeps them.
            StringCollection metadataRelatedRemoteServers = metadata != null
                                                                ? metadata.RelatedRemoteServers
                                                                : new StringCollection(NetworkHelper.UnifyAddresses(volumesServersInfo.Select(i => i.HostName).ToList()).ToList());
            virtualMachineRelatedServers.RelatedSmbServers = UnifyServersInfo(volumesServersInfo, metadataRelatedRemoteServers);

            return virtualMachineRelatedServers;
        }

        private HyperVVirtualMachineRelatedServers GetVirtualMachineRelatedServers(RelatedServersRequest request)
        {
            // The live query needs both the VM descriptor and its parent server descriptor.
            if (request.AgentDescriptor == null || request.ParentAgentDescriptor == null)
            {
                return null;
            }

            // A descriptor whose client is not a Hyper-V VM client gives null, as does missing
            // metadata below.
            var virtualMachineAgentClient = _agentClientFactory.Create(request.AgentDescriptor) as IHyperVVirtualMachineAgentClient;

            if (virtualMachineAgentClient == null)
            {
                return null;
            }

            // Metadata is fetched live with empty metadata credentials and no cancellation.
            var metadata = virtualMachineAgentClient.GetCurrentMetadata(new MetadataCredentials(), CancellationToken.None) as AgentMetadataHyperVVirtualMachine;

            if (metadata == null)
            {
                return null;
            }

            var virtualMachineRelatedServers = new HyperVVirtualMachineRelatedServers();
            if (!request.IncludeVolumesRelatedServersInfo)
            {
                foreach (string hostName in metadata.RelatedRemoteServers)
                {
                    AddServerInfo(null, hostName, virtualMachineRelatedServers.RelatedSmbServers);
                }

                return virtualMachineRelatedServers;
            }

            // Only Hyper-V device volumes carry disk paths and owner hosts; other volume types are
            // ignored.
            var volumes = metadata.Volumes.OfType<HyperVDeviceAsVolume>();

            // Check if agent has any volume on CSV
            var clusterNodesDescriptors = new List<AgentDescriptor>();
            // Node descriptors are built, at the cost of a metadata call to the parent server,
            // only when requested and at least one disk path lies on a CSV.
            if (request.IncludeClusterNodesInfo && volumes.Any(volume => PathWrapper.IsPathOnCsv(volume.VirtualDiskPath)))
            {
                clusterNodesDescriptors.AddRange(CreateClusterNodesDescriptors(request.ParentAgentDescriptor));
            }

            foreach (HyperVDeviceAsVolume volume in volumes)
            {
                // A one-file agent volume is made from the disk path so `GetServersInfo` takes its
                // file-path branch.
                var agentVolume = new AgentVolume { VolumeFiles = new VolumeFilesCollection(new List<ProtectedFile> { new ProtectedFile { VirtualDiskPath = volume.VirtualDiskPath } }) };

                ServerRelationType relationType;
                var volumeRelatedServers = new VolumeRelatedServers
                {
                    VolumeGuidName = volume.Name.GuidName,
                    ServersInfoCollection = GetServersInfo(agentVolume, volume, request.ParentAgentDescriptor, clusterNodesDescriptors, out relationType),
                    RelationType = relationType
                };
                virtualMachineRelatedServers.VolumesRelatedServers.Add(volumeRelatedServers);
            }

            var volumesServersInfo = virtualMachineRelatedServers.VolumesRelatedSmbServers.SelectMany(vrs => vrs.ServersInfoCollection);
            virtualMachineRelatedServers.RelatedSmbServers = UnifyServersInfo(volumesServersInfo, metadata.RelatedRemoteServers);

            return virtualMachineRelatedServers;
        }

        private HyperVVirtualMachineRelatedServers GetSharedDisksRelatedServers(RelatedServersRequest request, IHyperVClusterAgent clusterAgent)
        {
            // The shared-disk entry uses the cluster agent's id in place of a VM agent id, so it
            // sits beside the VM entries.
            var relatedServers = new HyperVVirtualMachineRelatedServers { VirtualMachineAgentId = clusterAgent.Id };
            if (!request.IncludeVolumesRelatedServersInfo)
            {
                foreach (string hostName in clusterAgent.SharedDisksRelatedRemoteServers)
                {
                    AddServerInfo(null, hostName, relatedServers.RelatedSmbServers);
                }

                return relatedServers;
            }

            // Shared VHDX volumes are supplied by the cluster agent rather than by VM metadata.
            VolumesCollection volumesFromSharedVhd = clusterAgent.GetVolumesFromSharedVhdx();

            // Create descriptors for cluster nodes when request includes them
            var clusterNodesDescriptors = new List<AgentDescriptor>();
            // As for VMs, node descriptors come from active cluster nodes only when the request
            // includes them.
            if (request.IncludeClusterNodesInfo && clusterAgent.ActiveClusterNodes != null)
            {
                clusterNodesDescriptors = clusterAgent.ActiveClusterNodes.Select(node => node.Descriptor).ToList();
            }

            relatedServers.VolumesRelatedServers
                    .AddRange(GetVolumesRelatedServers(
                        volumesFromSharedVhd,
                        (ProtectedAgent)clusterAgent,
                        clusterAgent.Descriptor,
                        clusterNodesDescriptors));

            var volumesServersInfo = relatedServers.VolumesRelatedSmbServers.SelectMany(vrs => vrs.ServersInfoCollection);
            relatedServers.RelatedSmbServers = UnifyServersInfo(
                volumesServersInfo,
                clusterAgent.SharedDisksRelatedRemoteServers);

            return relatedServers;
        }

        private VolumeRelatedServersCollection GetVolumesRelatedServers(
            VolumesCollection metadataVolumes,
            ProtectedAgent agent,
            AgentDescriptor serverAgentDescriptor,
            List<AgentDescriptor> clusterNodesDescriptors)
        {
            var volumesRelatedServers = new VolumeRelatedServersCollection();

            // Volumes configured in the agent's protection groups supply the file lists for
            // metadata volumes.
            var protectionGroupVolumes = agent.Configuration.OfProtection.Get().ProtectionGroups.SelectMany(protectionGroup => protectionGroup.VolumeNames);

            if (metadataVolumes != null)
            {
                foreach (Volume metadataVolume in metadataVolumes)
                {
                    // A metadata volume is matched to a configured volume by GUID name; an
                    // unconfigured volume gets a fresh `AgentVolume`.
                    var agentVolume = protectionGroupVolumes.FirstOrDefault(volumeName => volumeName.GuidName == metadataVolume.Name.GuidName)
                                      ?? new AgentVolume();

                    ServerRelationType relationType;
                    var volumeRelatedServers = new VolumeRelatedServers
                    {
                        VolumeGuidName = metadataVolume.Name != null ? metadataVolume.Name.GuidName : string.Empty,
                        ServersInfoCollection = GetServersInfo(agentVolume, metadataVolume, serverAgentDescriptor, clusterNodesDescriptors, out relationType),
                        RelationType = relationType
                    };
                    volumesRelatedServers.Add(volumeRelatedServers);
                }
            }
            else
            {
                // Without metadata, each configured volume is processed with no device volume, so
                // `GetServersInfo` skips its shared-folder files.
                foreach (AgentVolume agentVolume in protectionGroupVolumes)
                {
                    ServerRelationType relationType;
                    var volumeRelatedServers = new VolumeRelatedServers
                    {
                        VolumeGuidName = agentVolume.GuidName,
                        ServersInfoCollection = GetServersInfo(agentVolume, null, serverAgentDescriptor, clusterNodesDescriptors, out relationType),
                        RelationType = relationType
                    };
                    volumesRelatedServers.Add(volumeRelatedServers);
                }
            }

            return volumesRelatedServers;
        }

        private IHyperVServerAgent CreateAndAddHyperVServerAgent(AddAgentRequest request)
        {
            IHyperVServerAgent hyperVServerAgent;
            // The lookup and the add both happen under the lock so a concurrent call for the same
            // URI sees the agent this call registers.
            lock (_createServerAgentLock)
            {
                // A match on either the server's host URI or its cluster agent's host URI returns
                // that server agent, so a request naming a cluster gets one of its existing node
                // agents.
                IHyperVServerAgent agent = _agentsServiceImplementation.AgentsProvider.HyperVServerAgents.Values.FirstOrDefault(
                    x =>
                        {
                            return x.Descriptor.HostUri == request.Descriptor.HostUri ||
                                   (x.ClusterAgent != null && x.ClusterAgent.Descriptor.HostUri == request.Descriptor.HostUri);
                        });

                if (agent != null)
                {
                    return agent;
                }

                _logger.Debug("Adding Hyper V server agent '{0}'", request.Descriptor.DisplayName);

                hyperVServerAgent = (IHyperVServerAgent)_agentsServiceImplementation.CreateAgent(request);
                // Registration happens inside the lock; only the success log runs after it is
                // released.
                _agentsServiceImplementation.AddAgent(hyperVServerAgent, true);
            }

            _logger.Info("Successfully added Hyper V server agent '{0}' with id '{1}'", request.Descriptor.DisplayName, hyperVServerAgent.Id);
            return hyperVServerAgent;
        }

        [SuppressMessage("Microsoft.Usage", "CA1806:DoNotIgnoreMethodResults", MessageId = "System.Guid.TryParse(System.String,System.Guid@)", Justification = "ok")]
        private void ValidateHyperVServer(string serverId, Uri serverUri)
        {
            Guid serverIdGuid;
            // An id that is null or not a GUID leaves `Guid.Empty`, so matching falls to the URI.
            Guid.TryParse(serverId, out serverIdGuid);
            // An active delete-server job for the same URI, or one involving the same agent id,
            // blocks the operation with an `InvalidOperationException`.
            if (_backgroundJobService.BackgroundJobsProvider.ActiveJobs.Any(x => x.Request is DeleteHyperVServerJobRequest
                    && (((DeleteHyperVServerJobRequest)x.Request).ServerUri == serverUri
                         || x.Request.InvolvesAgentId(serverIdGuid))))
            {
                throw new InvalidOperationException(HyperVLocalization.HyperVServerIsUnprotecting);
            }
        }

        private static void ThrowIfProtectingVhdSet(HyperVSharedVhdxCollection sharedVirtualDisks)
        {
            // Any VHD Set disk in the collection rejects the whole request.
            if (sharedVirtualDisks.Any(disk => disk.VirtualHardDiskFormat == Common.Contracts.Metadata.Storage.VirtualHardDiskFormat.VHDSet))
            {
                throw new NotSupportedException(HyperVLocalization.VhdSetProtectionUnsupported);
            }
        }

        private void ThrowIfRelatedSmbServerNotProtected(IHyperVClusterAgent hyperVClusterAgent, IEnumerable<Guid> requestedSharedDiskIds)
        {
            // Owner hosts are collected from the cluster's cached metadata for the requested
            // shared disks only.
            var relatedSmbServersUnified = hyperVClusterAgent.GetCachedMetadata(true).HyperVServerMetadata.SharedVirtualDisks.Where(
                    disk => requestedSharedDiskIds.Contains(disk.VirtualDiskId))
                .SelectMany(disk => disk.PossibleOwnerHosts).ToList();
            // Owner host names are passed through `NetworkHelper.UnifyAddresses` before each is
            // looked up.
            ICollection<string> relatedSmbServers = NetworkHelper.UnifyAddresses(relatedSmbServersUnified);

            // Lazy; the registry is searched once for `Any` and again when the message is built.
            IEnumerable<string> relatedSmbServersNotProtected = relatedSmbServers.Where(smbServer => _agentsServiceImplementation.AgentsProvider.ProtectedAgents.FindByHostName(smbServer) == null);
            if (relatedSmbServersNotProtected.Any())
            {
                // The message lists every unprotected host, joined by ", ".
                throw new InvalidOperationException(string.Format(HyperVLocalization.Culture,
                    AgentsLocalization.RelatedSmbServerNotProtected,
                    string.Join(", ", relatedSmbServersNotProtected)));
            }
        }

        /// <summary>
        /// Chooses which kind of active job request `ExcludeDisksBeingInActiveJobs` inspects.
        /// </summary>
        private enum ActionType
        {
            Protect,
            Unprotect
        }

        /// <summary>
        /// Hyper-V server can have more than one agent for virtual machines.
        /// Validation prevents to protect the the same disk on the different machines, but
        /// user can decide well to add the same disk file multiple times by calling <see cref="IHyperVAgentsService.ProtectSharedVirtualDisks"/>.
        /// In case if disk is already in the process of protect exclude it. Log warning.
        /// </summary>
        /// <param name="sharedVirtualDisks"><see cref="HyperVSharedVhdxCollection"/> which requested to protect.</param>
        /// <param name="actionType"><see cref="ActionType"/> to find specific active job requests.</param>
        private HyperVSharedVhdxCollection ExcludeDisksBeingInActiveJobs(
            HyperVSharedVhdxCollection sharedVirtualDisks,
            ActionType actionType)
        {
            // Protect looks at the shared disks of active auto-deploy jobs, and unprotect at those
            // of active removal jobs.
            var sharedDisksBeingProcessedByActiveJobs = actionType == ActionType.Protect
                                                            ? _backgroundJobService.BackgroundJobsProvider
                                                                .ActiveJobs.Select(x => x.Request).OfType<AddHyperVServerAgentAutoDeployJobRequest>()
                                                                .SelectMany(request => request.AddSharedVirtualDisks)
                                                                .ToList()
                                                            : _backgroundJobService
                                                                .BackgroundJobsProvider
                                                                .ActiveJobs.Select(x => x.Request).OfType<RemoveSharedVirtualDisksJobRequest>()
                                                                .SelectMany(request => request.SharedVirtualDisks)
                                                                .ToList();

            if (!sharedDisksBeingProcessedByActiveJobs.Any())
            {
                return sharedVirtualDisks;
            }

            var requestedDisksInActiveJob = new List<Guid>();
            foreach (var sharedVirtualDisk in sharedVirtualDisks)
            {
                // A disk counts as busy when an active job has the same disk id and at least one
                // shared VM id; e.g. an active job for disk D on {v1} excludes a request for D on
                // {v1, v3} but not D on {v2}.
                if (sharedDisksBeingProcessedByActiveJobs.Any(
                    disk =>
                        disk.VirtualDiskId == sharedVirtualDisk.VirtualDiskId
                        && disk.VirtualMachineIds.Intersect(sharedVirtualDisk.VirtualMachineIds).Any()))
                {
                    requestedDisksInActiveJob.Add(sharedVirtualDisk.VirtualDiskId);
                    var warnMessage = actionType == ActionType.Protect
                                          ? "Protect will be skipped for {0} shared VHDX because it is already in progress of protect."
                                          : "Unprotect will be skipped for {0} shared VHDX because it is already in progress of unprotect.";
                    _logger.Warn(warnMessage, sharedVirtualDisk.Name);
                }
            }

            if (!requestedDisksInActiveJob.Any())
            {
                return sharedVirtualDisks;
            }

            // Exclusion is by disk id, so every requested entry with a busy id is removed,
            // whatever its VM list.
            return new HyperVSharedVhdxCollection(sharedVirtualDisks.Where(disk => !requestedDisksInActiveJob.Contains(disk.VirtualDiskId)));
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Need to catch any exceptions")]
        private bool TryAddSmbAgent(
            string smbHostName, 
            AgentDescriptor relatedAgentDescriptor, 
            AgentProtectionStorageConfiguration storageConfiguration, 
            List<Exception> exceptions,
            out IAgent smbAgent, 
            CancellationToken cancellationToken)
        {
            // The SMB descriptor reuses the related agent's credentials and port, with the host
            // name passed for both name arguments.
            AgentDescriptor descriptor = AgentDescriptor.GetProtectedAgentDescriptor(
                relatedAgentDescriptor.Credentials.UserName,
                relatedAgentDescriptor.Credentials.PasswordDecrypted,
                smbHostName,
                smbHostName,
                (uint)relatedAgentDescriptor.HostUri.Port);
            // This flag is what lets `DeleteSmbAgents` remove the agent later.
            descriptor.MachineFlags |= MachineFlags.RelatedSmbServerNode;

            // A host that already has a protected agent is reported as an error and not added
            // again.
            smbAgent = _agentsServiceImplementation.AgentsProvider.ProtectedAgents.FindByHostName(descriptor.HostName);

            if (smbAgent != null)
            {
                string exceptionMessage = SafeFormatter.Format(
                    AgentsLocalization.Culture,
                    AgentsLocalization.AgentIsExists,
                    descriptor.HostName);
                var exception = new InvalidOperationException(exceptionMessage);
                exceptions.Add(exception);

                _eventGenerator.GenerateEvent(
                    typeof(SmbServerAgentProtectionFailedEvent),
                    new EventDetailsInfo { ErrorDetails = new WCFClientBase.ServerError(exception) });
                return false;
            }

            // True here means a deploy job was started; the agent is then added by that job's
            // continuation, and the user is told the agent is not yet installed.
            if (TryDeployAndAddSmbAgent(descriptor, storageConfiguration, exceptions, cancellationToken))
            {
                string exceptionMessage = SafeFormatter.Format(
                    AgentsLocalization.Culture,
                    AgentsLocalization.AgentNotInstalledStartDeployError,
                    _whiteLabelingService.WhiteLabelingInfo.AgentProductName,
                    descriptor.HostName);
                var exception = new InvalidOperationException(exceptionMessage);
                exceptions.Add(exception);

                _eventGenerator.GenerateEvent(
                    typeof(SmbServerAgentProtectionFailedEvent),
                    new EventDetailsInfo { ErrorDetails = new WCFClientBase.ServerError(exception) });
                return false;
            }

            try
            {
                // Reached when the agent was already installed or the deploy attempt failed; the
                // agent must answer before it is registered.
                _agentsConnectionHelper.VerifyConnect(descriptor, true, cancellationToken);
            }
            catch (Exception e)
            {
                string exceptionMessage = SafeFormatter.Format(AgentsLocalization.Culture, AgentsLocalization.CannotConnectToMachine);
                var exception = new InvalidOperationException(exceptionMessage, e);
                exceptions.Add(exception);

                _eventGenerator.GenerateEvent(
                    typeof(SmbServerAgentProtectionFailedEvent),
                    new EventDetailsInfo { ErrorDetails = new WCFClientBase.ServerError(exception) });
                return false;
            }

            // Registers the agent at once when it is reachable.
            smbAgent = AddSmbAgent(descriptor, storageConfiguration);
            return true;
        }

        private IAgent AddSmbAgent(
            AgentDescriptor smbAgentDescriptor,
            AgentProtectionStorageConfiguration storageConfiguration)
        {
            // Only the repository and encryption key are taken from the related agent's storage
            // configuration, and default protection filling is off.
            var request = new AddAgentRequest
            {
                Descriptor = smbAgentDescriptor,
                AgentProtectionConfiguration = new AgentProtectionConfiguration
                                                   {
                                                       StorageConfiguration = new AgentProtectionStorageConfiguration
                                                                                  {
                                                                                      RepositoryId = storageConfiguration.RepositoryId,
                                                                                      EncryptionKeyId = storageConfiguration.EncryptionKeyId
                                                                                  }
                                                   },
                FillWithDefaultProtectionConfiguration = false
            };

            IAgent agent = _agentsServiceImplementation.CreateAgent(request);
            _agentsServiceImplementation.AddAgent(agent, true);
            return agent;
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Need to catch any exceptions")]
        private bool TryDeployAndAddSmbAgent(
            AgentDescriptor smbAgentDescriptor,
            AgentProtectionStorageConfiguration storageConfiguration,
            List<Exception> exceptions,
            CancellationToken cancellationToken)
        {
            try
            {
                // The machine is described for push install with critical install mode, the
                // descriptor's credentials and ports, and XP driver reboots ignored.
                var pushInstallMachine = new PushInstallMachine
                {
                    DisplayName = smbAgentDescriptor.DisplayName,
                    Credentials = new BaseCredentials
                    {
                        UserName = smbAgentDescriptor.Credentials.UserName,
                        PasswordDecrypted = smbAgentDescriptor.Credentials.PasswordDecrypted
                    },
                    DeployAction = DeployAction.InstallCritical,
                    IgnoreXPDriversReboot = true,
                    SshPort = smbAgentDescriptor.SshPort,
                    Port = smbAgentDescriptor.HostUri.Port,
                    HostName = smbAgentDescriptor.HostName
                };

                // Validation returns the machine's operating system, which is stored on the
                // machine before deploy.
                pushInstallMachine.OperatingSystem = _pushInstallService.ValidateMachine(pushInstallMachine);

                // Any installed product means no deploy; false sends the caller on to the
                // connection check.
                var installedProduct = _pushInstallService.GetInstalledProducts(pushInstallMachine).FirstOrDefault();

                if (installedProduct != null)
                {
                    return false;
                }

                var pushInstallRequest = new PushInstallRequest();
                pushInstallRequest.Machines.Add(pushInstallMachine);

                // Returns the id of the background job doing the deploy.
                Guid deployJobId = _pushInstallService.DeployAgents(pushInstallRequest, cancellationToken);
                var backgroundJob = _backgroundJobService.BackgroundJobsProvider.ActiveJobs.FirstOrDefault(job => job.Id == deployJobId);

                // If the deploy job is no longer among active jobs, no continuation is registered
                // and the agent is not added by this path.
                if (backgroundJob != null)
                {
                    backgroundJob.ContinueWith(
                        () =>
                            {
                                // Runs after the deploy job, registering the agent with the same
                                // storage settings.
                                AddSmbAgent(smbAgentDescriptor, storageConfiguration);
                            });
                }
            }
            catch (Exception exc)
            {
                // The failure is recorded for the caller's response; returning false sends the
                // caller on to the connection check.
                exceptions.Add(exc);
                return false;
            }

            return true;
        }

        private ServerInfoCollection GetServersInfo(
            AgentVolume agentVolume,
            Volume volume,
            AgentDescriptor parentServerAgentDescriptor,
            List<AgentDescriptor> clusterNodesDescriptors,
            out ServerRelationType relationType)
        {
            // Default value is HyperVServer
            var serversInfo = new ServerInfoCollection();
            // Stays `HyperVServer` unless a shared-folder or CSV path is seen; the last such path
            // sets the final value.
            relationType = ServerRelationType.HyperVServer;

            var hyperDeviceAsVolume = volume as HyperVDeviceAsVolume;

            // Without a file list only a cluster volume's owner hosts are reported; with no owner
            // hosts the result is empty.
            if (agentVolume.VolumeFiles == null)
            {
                // Cluster volume
                if (hyperDeviceAsVolume != null && hyperDeviceAsVolume.PossibleOwnerHosts != null && hyperDeviceAsVolume.PossibleOwnerHosts.Any())
                {
                    // Hyper-V server can be only SMB SS client and does not have VDISK
                    relationType = ServerRelationType.SmbServer;

                    foreach (string hostName in hyperDeviceAsVolume.PossibleOwnerHosts)
                    {
                        AddServerInfo(null, hostName, serversInfo);
                    }
                }
            }
            else
            {
                foreach (var protectedFile in agentVolume.VolumeFiles)
                {
                    // Disks in a shared folder belong to SMB servers: owner hosts from metadata
                    // are used, and a device volume is required.
                    if (PathWrapper.IsPathInSharedFolder(protectedFile.VirtualDiskPath))
                    {
                        relationType = ServerRelationType.SmbServer;

                        StringCollection hostNames = null;
                        Exception exception = null;

                        if (hyperDeviceAsVolume == null)
                        {
                            continue;
                        }

                        // Without owner hosts, the host is parsed from the UNC path, e.g.
                        // `\\fs01\share\vm.vhdx` gives "fs01", and the entry carries an error
                        // saying volume metadata is unavailable.
                        if (hyperDeviceAsVolume.PossibleOwnerHosts == null || !hyperDeviceAsVolume.PossibleOwnerHosts.Any())
                        {
                            hostNames = new StringCollection();
                            hostNames.Add(new Uri(protectedFile.VirtualDiskPath).Host);
                            string message = SafeFormatter.Format(
                            HyperVLocalization.Culture,
                            HyperVLocalization.SmbLocatedVolumeMetadataIsUnavailable,
                            agentVolume.DisplayName);
                            exception = new Replay.Core.Contracts.Agents.AgentConnectionException(message);
                        }
                        else
                        {
                            hostNames = hyperDeviceAsVolume.PossibleOwnerHosts;
                        }

                        // Let's try to find corresponding SMB server
                        foreach (string hostName in hostNames)
                        {
                            AddServerInfo(null, hostName, serversInfo, exception);
                        }

                        // Shared-folder files add no Hyper-V host entry.
                        continue;
                    }

                    // A CSV disk can move between nodes on failover, so every supplied node
                    // descriptor is listed; the CSV branch also adds no host entry.
                    if (PathWrapper.IsPathOnCsv(protectedFile.VirtualDiskPath))
                    {
                        relationType = ServerRelationType.Csv;

                        // We need to compose virutal machines information. 
                        // Cannot determine owned machine for CSV
                        // bacause on failover it can be moved to other
                        // cluster node.
                        // QA identifies connection status of the VM
                        // and redirect tracker request to appropriate VM
                        foreach (AgentDescriptor agentDescriptor in clusterNodesDescriptors)
                        {
                            AddServerInfo(agentDescriptor, agentDescriptor.HostUri.Host, serversInfo);
                        }

                        continue;
                    }

                    // Return Hyper-V host name by default
                    AddServerInfo(parentServerAgentDescriptor, parentServerAgentDescriptor.HostUri.Host, serversInfo);
                }
            }

            return serversInfo;
        }

        private bool RelatedServerAgentTypePredicate(IAgent agent)
        {
            // The double negation reduces to: standard platform agent, Windows agent or SQL
            // failover cluster instance agent.
            return !(agent.AgentType != AgentType.StandardPlatformAgent && agent.AgentType != AgentType.Windows)
                   || agent.AgentType == AgentType.MsSqlFci;
        }

        private void AddServerInfo(
            AgentDescriptor agentDescriptor,
            string hostName,
            ServerInfoCollection serversInfoCollection,
            Exception otherException = null)
        {
            // Host names already in the collection are skipped, ignoring case, so each host
            // appears once.
            if (!serversInfoCollection.Any(x => string.Equals(x.HostName, hostName, StringComparison.OrdinalIgnoreCase)))
            {
                // Only protected agents of the accepted types replace the descriptor passed in.
                var protectedAgent = _agentsServiceImplementation.AgentsProvider.ProtectedAgents.FindByHostName(hostName, RelatedServerAgentTypePredicate);
                var descriptor = protectedAgent != null ? protectedAgent.Descriptor : agentDescriptor;

                // For a protected agent the entry shows its display name instead of the raw host
                // name.
                var serverInfo = new ServerInfo { HostName = protectedAgent != null ? protectedAgent.DisplayName : hostName };
                if (descriptor != null)
                {
                    serverInfo.AgentId = descriptor.Id;
                    serverInfo.AgentType = descriptor.AgentType;
                    serverInfo.MachineFlags = descriptor.MachineFlags;
                    // A supplied descriptor with no protected agent is reported as `Online`.
                    serverInfo.Status = protectedAgent != null ? protectedAgent.Status : AgentStatus.Online;

                    // The last connection error is attached only for a protected agent in the
                    // `Error`, `ErrorStatusCode` or `Online` status.
                    if ((serverInfo.Status == AgentStatus.Error
                        || serverInfo.Status == AgentStatus.ErrorStatusCode
                        || serverInfo.Status == AgentStatus.Online)
                        && protectedAgent != null)
                    {
                        serverInfo.Error = protectedAgent.GetDetails().LastConnectionError;
                    }
                }
                else if (otherException != null)
                {
                    // An unknown host with an attached error is reported as an erroring CSV-type
                    // entry.
                    serverInfo.Status = AgentStatus.Error;
                    serverInfo.Error = new WCFClientBase.ServerError(otherException);
                    serverInfo.AgentType = AgentType.Csv;
                }
                else
                {
                    // Agent unknown
                    serverInfo.Status = AgentStatus.Online;
                    // Unknown hosts without an error are shown as online CSV-type entries with no
                    // agent id.
                    serverInfo.AgentType = AgentType.Csv;
                }

                serversInfoCollection.Add(serverInfo);
            }
        }

        private List<AgentDescriptor> CreateClusterNodesDescriptors(AgentDescriptor parentAgentDescriptor)
        {
            var clusterNodesDescriptors = new List<AgentDescriptor>();
            // A parent that does not give a Hyper-V server client yields an empty list, as does
            // missing metadata or node list.
            var agentClient = _agentClientFactory.Create(parentAgentDescriptor) as IHyperVServerAgentClient;
            if (agentClient == null)
            {
                return clusterNodesDescriptors;
            }

            // Node names are read live from the parent server with its metadata credentials and no
            // cancellation.
            var metadata = agentClient.GetCurrentMetadata(parentAgentDescriptor.MetadataCredentials, CancellationToken.None);

            if (metadata == null || metadata.HyperVServerMetadata == null || metadata.HyperVServerMetadata.ClusterNodes == null)
            {
                return clusterNodesDescriptors;
            }

            foreach (var node in metadata.HyperVServerMetadata.ClusterNodes)
            {
                // Each node descriptor reuses the parent's credentials and port, with the node
                // name as host.
                AgentDescriptor descriptor = AgentDescriptor.GetHyperVClusterNodeDescriptor(
                    parentAgentDescriptor.Credentials.UserName,
                    parentAgentDescriptor.Credentials.PasswordDecrypted,
                    null,
                    node.Name,
                    (uint)parentAgentDescriptor.HostUri.Port);
                clusterNodesDescriptors.Add(descriptor);
            }

            return clusterNodesDescriptors;
        }

        private static WCFClientBase.ServerError ComposeServerError(IList<Exception> exceptions)
        {
            // No errors give null, one is wrapped directly, and several are wrapped in an
            // `AggregateException`.
            if (exceptions.Count == 0)
            {
                return null;
            }

            if (exceptions.Count > 1)
            {
                return new WCFClientBase.ServerError(new AggregateException(exceptions));
            }

            return new WCFClientBase.ServerError(exceptions.First());
        }

        #endregion 
    }
}
