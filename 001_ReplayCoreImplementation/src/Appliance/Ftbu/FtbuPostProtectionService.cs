/*
 * Runs FTBU post-protection setup steps only after active push-install and ESX virtual machine
 * agent-adding background jobs have ended. The steps are applying SQL instance credentials with
 * nightly SQL jobs, adding agents to replication by demand or by request, and storing export
 * configurations. Each public Delayed method wraps its Internal counterpart in
 * ExecuteAfterJobsFinished, which counts the matching active jobs and waits on a background task
 * until every one raises Ended. It then runs the action and turns any exception into a log entry
 * and an FtbuDelayedActionFailedEvent. The replication and export steps find protected agents
 * through IsAgentHostValid and redirect work from a FileSystem or VirtualMachines agent to its
 * paired HyperVHostFtbu or VSphereFtbu agents.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management;
using System.Threading;
using System.Threading.Tasks;
using Replay.Common.Contracts.CollectionAlgorithms;
using Replay.Common.Contracts.Metadata;
using Replay.Common.Contracts.Metadata.Sql;
using Replay.Common.Contracts.NetworkScanner;
using Replay.Common.Contracts.Virtualization;
using Replay.Common.Contracts.Virtualization.HyperV;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.Appliance.Ftbu;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.Events;
using Replay.Core.Contracts.Events.EventDefinitions.ApplianceEvents;
using Replay.Core.Contracts.Export;
using Replay.Core.Contracts.NightlyJobs;
using Replay.Core.Contracts.Replication;
using Replay.Core.Contracts.Replication.Pairing;
using Replay.Core.Implementation.PushInstall;
using Replay.Core.Implementation.VSphere;
using Replay.Localization.Base.Contracts;
using Replay.Logging;

namespace Replay.Core.Implementation.Appliance.Ftbu
{
    /// <summary>
    /// Holds no mutable state besides the injected services. Each delayed call schedules its own
    /// background task, so two calls whose waits end together can run at the same time against the
    /// same agents.
    /// </summary>
    [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling", Justification = "Export contracts are located in different namespaces")]
    public class FtbuPostProtectionService : IFtbuPostProtectionService
    {
        private static readonly ILogger Logger = LoggerFactory.Instance.GetCurrentClassLogger();

        private readonly IAgentsProvider _agentsProvider;
        private readonly INightlyJobsService _nightlyJobsService;
        private readonly IBackgroundJobService _backgroundJobService;
        private readonly IReplicationService _replicationService;
        private readonly IExportSchedulerService _exportSchedulerService;
        private readonly INetworkScannerService _networkScannerService;
        private readonly IEventGenerator _eventGenerator;

        /// <summary>
        /// Job types whose active instances hold back every scheduled action. Matching uses
        /// IsInstanceOfType, so the interface entry covers any job class implementing
        /// IPushInstallJob.
        /// </summary>
        private readonly Type[] _jobsToWait = { typeof(IPushInstallJob), typeof(AddEsxVirtualMachineAgentsJob) };

        public FtbuPostProtectionService(IAgentsProvider agentsProvider, INightlyJobsService nightlyJobsService, IBackgroundJobService backgroundJobService, IReplicationService replicationService, IExportSchedulerService exportSchedulerService, INetworkScannerService networkScannerService, IEventGenerator eventGenerator)
        {
            _agentsProvider = agentsProvider;
            _nightlyJobsService = nightlyJobsService;
            _backgroundJobService = backgroundJobService;
            _replicationService = replicationService;
            _exportSchedulerService = exportSchedulerService;
            _networkScannerService = networkScannerService;
            _eventGenerator = eventGenerator;
        }

        /// <summary>
        /// Returns at once. The credentials and nightly jobs are applied later on a background
        /// task, and a failure surfaces only as a log entry and an event, never to this caller.
        /// </summary>
        public void SetAgentsSqlInstancesCredentialsAndNightlyJobsDelayed(AgentSqlInstancesChecksConfig agentSqlInstancesChecksConfig)
        {
            ExecuteAfterJobsFinished(() => SetAgentsSqlInstancesCredentialsAndNightlyJobsInternal(agentSqlInstancesChecksConfig), FtbuPostProtectionAction.SetSqlCredentialsAndNightlyJobs);
        }

        public void AddAgentsByDemandDelayed(Guid coreId, AddAgentsDemand addAgentsDemand)
        {
            // Demand and request additions both report failures under the same
            // AddAgentsToReplication action type, so the failure event does not tell the two
            // apart.
            ExecuteAfterJobsFinished(() => AddAgentsByDemandInternal(coreId, addAgentsDemand), FtbuPostProtectionAction.AddAgentsToReplication);
        }

        public void AddAgentsByRequestDelayed(Guid coreId, AddAgentsRequest addAgentsRequest)
        {
            ExecuteAfterJobsFinished(() => AddAgentsByRequestInternal(coreId, addAgentsRequest), FtbuPostProtectionAction.AddAgentsToReplication);
        }

        public void SetAgentsExportConfigurationsDelayed(AgentExportConfigurationCollection agentsExportConfigurations)
        {
            // The collection is read only when the delayed action runs, so changes the caller
            // makes to it before then are seen by the action.
            ExecuteAfterJobsFinished(() => SetAgentsExportConfigurationsInternal(agentsExportConfigurations), FtbuPostProtectionAction.SetAgentsExportConfigurations);
        }

        /// <summary>
        /// Overwrites the export configuration with values taken from the agent's metadata and
        /// display name, and marks it allowed. It leaves the location's validity to
        /// ValidateAndAdjustExportLocation.
        /// </summary>
        private static void FillAgentExportConfigurationWithDefaultParams(AgentExportConfiguration agentExportConfiguration, IProtectedAgent agent)
        {
            Logger.Debug("Updating agent export configuration with default values");
            // Metadata is fetched synchronously with no cancellation, and any failure propagates
            // up to the delayed-action handler.
            var agentMetadata = ((IAgent)agent).GetMetadata(CancellationToken.None);

            // Appends to whatever volume names the configuration already holds rather than
            // replacing them, so filling the same object twice lists each volume twice.
            agentExportConfiguration.ExportedVolumeNames.AddRange(agentMetadata.Volumes.Select(x => x.Name));
            agentExportConfiguration.AgentId = agentMetadata.AgentId;
            // Divides by 1024 squared (1,048,576), so a PhysicalMemory of 8,589,934,592 becomes
            // 8192.
            agentExportConfiguration.RamInMegabytes = (uint)(agentMetadata.PhysicalMemory / (uint)Math.Pow(1024, 2));
            // CPU layout is set only for location types other than Hyper-V and VirtualBox remote
            // Linux, which keep the caller's values. First() throws when the metadata lists no
            // processors.
            if (agentExportConfiguration.Location is HyperVVirtualMachineLocation == false && agentExportConfiguration.Location is VirtualBoxRemoteLinuxVirtualMachineLocation == false)
            {
                agentExportConfiguration.CpuCount = (ushort)agentMetadata.Processors.Count;
                agentExportConfiguration.CoresPerCpu = agentMetadata.Processors.First().NumberOfCores;
            }

            Logger.Debug("Using agent display name as virtual machine name. Agent display name: {0}", ((IAgent)agent).DisplayName);
            // Always replaces any caller-supplied virtual machine name with the agent display
            // name, and falls back to the metadata host name only when that display name is empty.
            agentExportConfiguration.Location.Name = ((IAgent)agent).DisplayName;
            if (string.IsNullOrEmpty(agentExportConfiguration.Location.Name))
            {
                Logger.Debug(
                    "Virtual machine name is not specified for the protected agent with display name: {0}. Will use the agent hostname: {1}",
                    ((IAgent) agent).DisplayName,
                    agentMetadata.HostName);
                agentExportConfiguration.Location.Name = agentMetadata.HostName;
            }

            Logger.Debug("Updating the virtual machine location description. Virtual machine name: {0}, export type: {1}", agentExportConfiguration.Location.Name, agentExportConfiguration.Location.DisplayExportTypeName);

            var hyperVLocation = agentExportConfiguration.Location as HyperVVirtualMachineLocation;
            // Forces the virtual disks folder to be specific to this machine. For example, D:\VMs
            // with name web01 becomes D:\VMs\web01. D:\VMs\WEB01 already contains the name
            // ignoring case and stays unchanged.
            if (hyperVLocation != null)
            {
                var upperCaseLocation = hyperVLocation.VirtualDisksLocation.ToUpperInvariant();
                var upperCaseName = hyperVLocation.Name.ToUpperInvariant();

                if (!upperCaseLocation.Contains(upperCaseName))
                {
                    hyperVLocation.VirtualDisksLocation = Path.Combine(hyperVLocation.VirtualDisksLocation, hyperVLocation.Name);
                    Logger.Debug("Adjusting Hyper-V virtual disks location. Updated location: {0}", hyperVLocation.VirtualDisksLocation);
                }
            }
            
            Logger.Debug("The new description is: {0}", agentExportConfiguration.Location.Description);
            // New descriptor might not yet contain AgentDisplayName.
            // If so, we use existing display name from the descriptor, obtained during the agent synchronization.
            agentExportConfiguration.AgentDisplayName = string.IsNullOrEmpty(agentExportConfiguration.AgentDisplayName) ? ((IAgent)agent).DisplayName : agentExportConfiguration.AgentDisplayName;
            // Set to true unconditionally, whatever the caller sent.
            agentExportConfiguration.IsAllowed = true;

            Logger.Debug("Agent export configuration successfully updated with default values");
        }

        /// <summary>
        /// Rewrites the demand list in place so every entry points at a concrete protected agent
        /// Id, then passes it to the replication service. Entries with no match are dropped. Paired
        /// FileSystem/HyperVHostFtbu or VirtualMachines/VSphereFtbu matches are replaced by one
        /// Id-only entry per FTBU agent.
        /// </summary>
        private void AddAgentsByDemandInternal(Guid coreId, AddAgentsDemand addAgentsDemand)
        {
            // Removals and additions are collected here and applied after the loop because
            // DemandedAgents is being enumerated, and changing it inside the foreach would break
            // the enumeration.
            var addAgentsDemandsToRemove = new List<ReplicatedAgentByDemand>();
            var agentsToBeAdded = new List<ReplicatedAgentByDemand>();

            foreach (var addAgentDemand in addAgentsDemand.DemandedAgents)
            {
                // IsAgentHostValid runs once per protected agent for each demanded entry, and each
                // run may perform up to two network name lookups.
                var protectedAgents = _agentsProvider.ProtectedAgents.Values.Where(a => IsAgentHostValid(a.Descriptor, addAgentDemand.AgentInfo.HostName, addAgentDemand.AgentInfo.DisplayName)).ToList();
                if (!protectedAgents.Any())
                {
                    Logger.Debug("Can not find agent with host name {0}. Skipping replication (by demand) setup for the agent.",addAgentDemand.AgentInfo.HostName);
                    addAgentsDemandsToRemove.Add(addAgentDemand);
                    continue;
                }

                // SingleOrDefault throws if two FileSystem agents match the same name. That
                // exception aborts the whole batch before the replication service is called.
                var fileSystemAgent = protectedAgents.SingleOrDefault(x => x.AgentType == AgentType.FileSystem);
                var hyperVFtbuTargetAgents = protectedAgents.Where(x => x.AgentType == AgentType.HyperVHostFtbu).ToList();
                if (fileSystemAgent != null && hyperVFtbuTargetAgents.Any())
                {
                    // If we need to replicate File System agent with HyperVHost FTBU agent, then we need two pairings, because in the Replication Service we won't be able to find the necessary pairing otherwise
                    // Doesn't matter which FTBU agent(s) is(are) finally used - any of them is suitable for the both pairings. At least for now.
                    addAgentsDemandsToRemove.Add(addAgentDemand);
                    // The new entries carry only the agent Id, with no host or display name. For
                    // example, one FileSystem match with two HyperVHostFtbu matches removes the
                    // original entry and adds two Id-only entries.
                    hyperVFtbuTargetAgents.ForEach(x => agentsToBeAdded.Add(new ReplicatedAgentByDemand { AgentInfo = new ReplicatedAgentInfo { Id = x.Id } }));
                }
                else
                {
                    var vCenterServerAgent = protectedAgents.SingleOrDefault(x => x.AgentType == AgentType.VirtualMachines);
                    var vSphereFtbuAgents = protectedAgents.Where(x => x.AgentType == AgentType.VSphereFtbu).ToList();
                    if (vCenterServerAgent != null && vSphereFtbuAgents.Any())
                    {
                        // Same as for the conditional statement above
                        addAgentsDemandsToRemove.Add(addAgentDemand);
                        vSphereFtbuAgents.ForEach(x => agentsToBeAdded.Add(new ReplicatedAgentByDemand { AgentInfo = new ReplicatedAgentInfo { Id = x.Id } }));
                    }
                    else
                    {
                        // Outside the paired cases, exactly one agent must match. Two unpaired
                        // matches make Single() throw, which abandons every entry of this demand.
                        addAgentDemand.AgentInfo.Id = protectedAgents.Single().Id;
                    }
                }
            }

            // The caller's AddAgentsDemand object is mutated before it is handed on, so after the
            // call it reflects the resolved entries.
            addAgentsDemand.DemandedAgents.AddRange(agentsToBeAdded);
            addAgentsDemandsToRemove.ForEach(x => addAgentsDemand.DemandedAgents.Remove(x));
            _replicationService.AddAgentsByDemand(coreId, addAgentsDemand);
        }

        /// <summary>
        /// Applies the same matching and redirection rules as AddAgentsByDemandInternal, but to
        /// AddAgentsRequest entries and the replication service's request path.
        /// </summary>
        private void AddAgentsByRequestInternal(Guid coreId, AddAgentsRequest addAgentsRequest)
        {
            var addAgentsRequestsToRemove = new List<ReplicatedAgentByRequest>();
            var agentsToBeAdded = new List<ReplicatedAgentByRequest>();

            foreach (var addAgentRequest in addAgentsRequest.RequestedAgents)
            {
                var protectedAgents = _agentsProvider.ProtectedAgents.Values.Where(a => IsAgentHostValid(a.Descriptor, addAgentRequest.AgentInfo.HostName, addAgentRequest.AgentInfo.DisplayName)).ToList();
                if (!protectedAgents.Any())
                {
                    Logger.Debug("Can not find agent with host name {0}. Skipping replication (by request) setup for the agent.", addAgentRequest.AgentInfo.HostName);
                    addAgentsRequestsToRemove.Add(addAgentRequest);
                    continue;
                }

                var fileSystemAgent = protectedAgents.SingleOrDefault(x => x.AgentType == AgentType.FileSystem);
                var hyperVFtbuTargetAgents = protectedAgents.Where(x => x.AgentType == AgentType.HyperVHostFtbu).ToList();
                if (fileSystemAgent != null && hyperVFtbuTargetAgents.Any())
                {
                    // If we need to replicate File System agent with HyperVHost FTBU agent, then we need two pairings, because in the Replication Service we won't be able to find the necessary pairing otherwise
                    // Doesn't matter which FTBU agent(s) is(are) finally used - any of them is suitable for the both pairings. At least for now.
                    addAgentsRequestsToRemove.Add(addAgentRequest);
                    hyperVFtbuTargetAgents.ForEach(x => agentsToBeAdded.Add(new ReplicatedAgentByRequest { AgentInfo = new ReplicatedAgentInfo { Id = x.Id } }));
                }
                else
                {
                    var vCenterServerAgent = protectedAgents.SingleOrDefault(x => x.AgentType == AgentType.VirtualMachines);
                    var vSphereFtbuAgents = protectedAgents.Where(x => x.AgentType == AgentType.VSphereFtbu).ToList();
                    if (vCenterServerAgent != null && vSphereFtbuAgents.Any())
                    {
                        // Same as for the conditional statement above
                        addAgentsRequestsToRemove.Add(addAgentRequest);
                        vSphereFtbuAgents.ForEach(x => agentsToBeAdded.Add(new ReplicatedAgentByRequest { AgentInfo = new ReplicatedAgentInfo { Id = x.Id } }));
                    }
                    else
                    {
                        // Same single-match rule as the demand path: more than one unpaired match
                        // throws and abandons the whole request.
                        addAgentRequest.AgentInfo.Id = protectedAgents.Single().Id;
                    }
                }
            }

            addAgentsRequest.RequestedAgents.AddRange(agentsToBeAdded);
            addAgentsRequestsToRemove.ForEach(x => addAgentsRequest.RequestedAgents.Remove(x));
            _replicationService.AddAgentsByRequest(coreId, addAgentsRequest);
        }

        /// <summary>
        /// For each listed host, replaces any stored credentials for the same SQL instance name,
        /// saves them through the agent's protection settings, then sets that agent's nightly jobs
        /// from the two flags.
        /// </summary>
        private void SetAgentsSqlInstancesCredentialsAndNightlyJobsInternal(AgentSqlInstancesChecksConfig agentSqlInstancesChecksConfig)
        {
            foreach (var agentSqlInstanceCredentials in agentSqlInstancesChecksConfig.AgentSqlInstanceCredentialsCollection)
            {
                // Looks up by host name only, unlike the IP and display-name matching of
                // IsAgentHostValid, so an entry given as an IP or a display name may find no agent
                // and be skipped.
                var agent = _agentsProvider.ProtectedAgents.FindByHostName(agentSqlInstanceCredentials.HostName);
                if (agent == null)
                {
                    Logger.Debug("Can not find agent with host name {0}. Skipping sql checks setup for the agent.", agentSqlInstanceCredentials.HostName);
                    continue;
                }

                var metadataCredentials = agent.Descriptor.MetadataCredentials;
                if (metadataCredentials.SqlCredentials != null)
                {
                    // Matches on exact InstanceName, so stored credentials for the same instance
                    // are replaced rather than duplicated. SingleOrDefault throws if two stored
                    // entries already share the name.
                    var credentialsToRemove = metadataCredentials.SqlCredentials.InstancesCredentials.SingleOrDefault(i => i.InstanceName == agentSqlInstanceCredentials.SqlInstanceCredentials.InstanceName);
                    if (credentialsToRemove != null)
                    {
                        metadataCredentials.SqlCredentials.InstancesCredentials.Remove(credentialsToRemove);
                    }
                }

                if (metadataCredentials.SqlCredentials == null)
                {
                    metadataCredentials.SqlCredentials = new SqlCredentials();
                }

                metadataCredentials.SqlCredentials.InstancesCredentials.Add(agentSqlInstanceCredentials.SqlInstanceCredentials);
                // The descriptor's credentials object, changed in place above, is passed back
                // through ProtectionSettings.Change so the update goes through the settings path.
                agent.Configuration.ProtectionSettings.Change(settings => settings.MetadataCredentials = metadataCredentials, true);
                
                // Built fresh for each agent from the shared flags. With both flags false,
                // SetAgentNightlyJobs still receives an empty collection.
                var nightlyJobIdCollection = new NightlyJobIdCollection();

                if (agentSqlInstancesChecksConfig.EnableSqlAttachabilityCheck)
                {
                    nightlyJobIdCollection.Add(NightlyJobId.SqlAttachabilityCheck);
                }
                if (agentSqlInstancesChecksConfig.EnableSqlLogTruncation)
                {
                    nightlyJobIdCollection.Add(NightlyJobId.SqlLogTruncation);
                }
                _nightlyJobsService.SetAgentNightlyJobs(agent.Id, nightlyJobIdCollection);
            }
        }

        /// <summary>
        /// Fills, validates and stores each export configuration for the agent or agents its host
        /// and display names resolve to. Unmatched entries are skipped without error.
        /// </summary>
        private void SetAgentsExportConfigurationsInternal(IEnumerable<AgentExportConfiguration> agentsExportConfigurations)
        {
            foreach (var agentExportConfiguration in agentsExportConfigurations)
            {
                var protectedAgents = _agentsProvider.ProtectedAgents.Values.Where(a => IsAgentHostValid(a.Descriptor, agentExportConfiguration.AgentHostName, agentExportConfiguration.AgentDisplayName)).ToList();                
                if (!protectedAgents.Any())
                {
                    Logger.Debug("Can not find agent with host name {0}. Skipping export setup for the agent.", agentExportConfiguration.AgentHostName);
                    continue;
                }

                var fileSystemAgent = protectedAgents.SingleOrDefault(x => x.AgentType == AgentType.FileSystem);
                var hyperVFtbuTargetAgents = protectedAgents.Where(x => x.AgentType == AgentType.HyperVHostFtbu).ToList();
                if (fileSystemAgent != null && hyperVFtbuTargetAgents.Any())
                {
                    // Export should be done on the source/origin/protected agent:
                    // * if the target agent is Hyper-V, then there is no difference between FS and Hyper-V agents, and we can use any of them
                    // * if the target agent is VMware, then only divided agents (HyperVHostFtbu/VirtualMachines) are peered and could be used as an exported one 
                    hyperVFtbuTargetAgents.ForEach(x =>
                        {
                            // The same configuration object is filled, validated and stored once
                            // per Hyper-V FTBU agent. Name suffixes, disk paths and appended
                            // volume names from an earlier agent carry into the next.
                            FillAgentExportConfigurationWithDefaultParams(agentExportConfiguration, x);
                            ValidateAndAdjustExportLocation(agentExportConfiguration);
                            _exportSchedulerService.SetAgentExportConfiguration(x.Id, agentExportConfiguration);
                        });
                }
                else
                {
                    var vCenterServerAgent = protectedAgents.SingleOrDefault(x => x.AgentType == AgentType.VirtualMachines);
                    var vSphereFtbuAgents = protectedAgents.Where(x => x.AgentType == AgentType.VSphereFtbu).ToList();
                    if (vCenterServerAgent != null && vSphereFtbuAgents.Any())
                    {
                        // Same as for the conditional statement above
                        vSphereFtbuAgents.ForEach(x =>
                            {
                                // In the vSphere FTBU branch the configuration is filled and
                                // stored without passing through ValidateAndAdjustExportLocation.
                                FillAgentExportConfigurationWithDefaultParams(agentExportConfiguration, x);
                                _exportSchedulerService.SetAgentExportConfiguration(x.Id, agentExportConfiguration);
                            });
                    }
                    else
                    {
                        // Exactly one matching agent is required here. Single() throws otherwise,
                        // and the exception ends the whole batch.
                        FillAgentExportConfigurationWithDefaultParams(agentExportConfiguration, protectedAgents.Single());
                        ValidateAndAdjustExportLocation(agentExportConfiguration);
                        _exportSchedulerService.SetAgentExportConfiguration(protectedAgents.Single().Id, agentExportConfiguration);
                    }
                }
            }
        }

        /// <summary>
        /// Asks the export scheduler to validate the location and, on InvalidVMLocationException,
        /// retries with a numbered variant of the original name. A changed name is also carried
        /// into a Hyper-V disk path.
        /// </summary>
        private void ValidateAndAdjustExportLocation(AgentExportConfiguration agentExportConfiguration)
        {
            const int maxRetries = 10;

            var exportLocationAdjustmentCounter = 1;
            var isValidLocation = false;
            var currentLocationName = agentExportConfiguration.Location.Name;
            // At most ten validation attempts. Any exception other than InvalidVMLocationException
            // escapes the loop and reaches the delayed-action handler.
            while (!isValidLocation && exportLocationAdjustmentCounter <= maxRetries)
            {
                try
                {
                    _exportSchedulerService.ValidateExportLocation(agentExportConfiguration.Location);
                    isValidLocation = true;
                }
                catch (InvalidVMLocationException e)
                {
                    Logger.DebugException(e, "Can not use {0} location. Trying to generate and use another location.", agentExportConfiguration.Location);
                    // The suffix is always built from the original name, not the last attempt.
                    // web01 is tried, then web01_1, web01_2 and so on, and after ten failures the
                    // name is left as web01_10.
                    agentExportConfiguration.Location.Name = string.Format(CultureInfo.InvariantCulture, "{0}_{1}", currentLocationName, exportLocationAdjustmentCounter++);
                }
            }

            // Compared ignoring case, so a rename that only changes letter case does not count as
            // a change here.
            if (!currentLocationName.Equals(agentExportConfiguration.Location.Name, StringComparison.OrdinalIgnoreCase))
            {
                // Someone removed name from the end of the virtual disk path for Hyper-V
                // We need to adjust disk location 
                var hyperVLocation = agentExportConfiguration.Location as HyperVVirtualMachineLocation;
                if (hyperVLocation != null)
                {
                    // String.Replace is case-sensitive and replaces every occurrence. D:\VMs\web01
                    // becomes D:\VMs\web01_1, but a path holding the name in different casing
                    // stays unchanged.
                    hyperVLocation.VirtualDisksLocation = hyperVLocation.VirtualDisksLocation.Replace(currentLocationName, agentExportConfiguration.Location.Name);
                }
            }
        }

        /// <summary>
        /// Defers an action until the background jobs that are active now and match _jobsToWait
        /// have ended. It returns immediately, and exceptions from the action never reach the
        /// caller.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Event will be generated instead")]
        private void ExecuteAfterJobsFinished(Action action, FtbuPostProtectionAction actionType)
        {
            // Add 1 to count to dont allow the countdown be 0 at this point
            var countdown = new CountdownEvent(1);

            // Jobs are matched when they are instances of a type in _jobsToWait, including derived
            // and implementing types. The set of jobs is taken once, so a job started after
            // this point does not delay the action.
            var jobsToWait = _backgroundJobService.BackgroundJobsProvider.ActiveJobs.Where(job => _jobsToWait.Any(t => t.IsInstanceOfType(job)));
            foreach (var job in jobsToWait)
            {
                // One count per matching job, so the counter reaches zero only after every one of
                // them has signalled.
                countdown.AddCount();
                // Each matching job's Ended event releases one count. For example, two jobs raise
                // the count from 1 to 3.
                job.Ended += (sender, args) => countdown.Signal();
            }

            // Releases the initial count. With no matching jobs the counter reaches zero now and
            // the action starts at once; with two jobs it drops to 2 and waits for both Ended
            // events.
            countdown.Signal();
            // The task is neither returned nor awaited, so the caller cannot observe when the
            // action has finished.
            Task.Factory.StartNew(() =>
                                    {
                                        // Blocks this task's thread until every counted job has
                                        // signalled.
                                        countdown.Wait();
                                        try
                                        {
                                            action();
                                        }
                                        catch (Exception e)
                                        {
                                            // Catches all exceptions so a failed step ends as a
                                            // log entry and a user-visible event instead of an
                                            // unobserved task fault.
                                            Logger.ErrorException(e, "An error occurred while performing a delayed FTBU action: {0}", actionType);
                                            // The message combines the localized action type with
                                            // the exception message.
                                            var eventMessage = ApplianceLocalization.Culture.Format(ApplianceLocalization.FtbuPostProtectionActionFailed, actionType.ToLocalizedString(), e.Message);
                                            _eventGenerator.GenerateEvent<FtbuDelayedActionFailedEvent, ApplianceDetailsInfo>(new ApplianceDetailsInfo { EventMessage = eventMessage });
                                        }
                                    });
        }

        private bool IsAgentHostValid(AgentDescriptor protectedAgentDescriptor, string requestedAgentHostName, string requestedAgentDisplayName)
        {
            var agentDescriptorHostName = protectedAgentDescriptor.HostUri.Host;
            // Empty or null inputs skip the lookup and become string.Empty, which matches only a
            // descriptor whose host is itself empty.
            var hostNameBasedOnRequestedHostName = string.IsNullOrEmpty(requestedAgentHostName) ? string.Empty : _networkScannerService.GetIpAddressByHostName(requestedAgentHostName);
            var hostNameBasedOnRequestedDisplayName = string.IsNullOrEmpty(requestedAgentDisplayName) ? string.Empty : _networkScannerService.GetHostNameByIpAddress(requestedAgentDisplayName);

            Logger.Debug(
                "Validating agent host {0}. Requested host name: {1}, requested display name: {2}, possible address based on host name: {3}, possible host name based on display name: {4}",
                agentDescriptorHostName,
                requestedAgentHostName,
                requestedAgentDisplayName,
                hostNameBasedOnRequestedHostName,
                hostNameBasedOnRequestedDisplayName);


            // All comparisons ignore case, and the first match decides. Both lookups have already
            // run by this point even if a raw name matches.
            return
                string.Equals(agentDescriptorHostName, requestedAgentHostName, StringComparison.OrdinalIgnoreCase)             // Client can set protected agent's IP (agent descriptor HostUri host) as requested host name
                || string.Equals(agentDescriptorHostName, requestedAgentDisplayName, StringComparison.OrdinalIgnoreCase)       // Client can set protected agent's IP (agent descriptor HostUri host) as requested display name
                || string.Equals(agentDescriptorHostName, hostNameBasedOnRequestedHostName, StringComparison.OrdinalIgnoreCase) // Client can set protected agent's host name as requested name, which will be resolved to the protected agent's IP
                || string.Equals(agentDescriptorHostName, hostNameBasedOnRequestedDisplayName, StringComparison.OrdinalIgnoreCase);// Client can set protected agent's host name as requested name, which will be resolved to the protected agent's IP
        }
    }
}
