/*
 * Represents a protected ESXi or vCenter server and manages the virtual machine agents that point
 * back to it. Each metadata fetch starts a background pass that filters the server's virtual
 * machines against the auto-protection settings and pushes one job to protect the rest. Deleting
 * the server first cancels its pending add-VM jobs, then deletes its VM agents in parallel, and
 * only then deletes the server agent. It can also match unparented VMware guest agents to this
 * server's virtual machines by network identity.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.Configuring;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.Repositories;
using Replay.Core.Contracts.Transfer;
using Replay.Core.Contracts.Utilities;
using Replay.Core.Contracts.VSphere;
using Replay.Core.Contracts.Metadata.Cache;
using Replay.Core.Implementation.Agents;
using Replay.Core.Implementation.BackgroundJobs;
using Replay.Core.Implementation.Export;
using Replay.Common.Contracts.WmiApi.Environment;
using Replay.Common.Contracts.Virtualization;
using Replay.Common.Implementation.Virtualization.VSphereApi;
using Replay.Common.Contracts.Virtualization.ESXi;
using Replay.Common.Implementation.Utilities;
using Replay.Common.Contracts.Metadata;
using Replay.Localization.Base.Contracts;
using ILogger = Replay.Logging.ILogger;
using LoggerFactory = Replay.Logging.LoggerFactory;


namespace Replay.Core.Implementation.VSphere
{
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling",
       Justification = "It is not so complicated. Probably should be decoupled sometime after release 6.0.1.")]
    public class EsxServerAgent : ProtectedAgent, IEsxServerAgent, IHypervisorAgent
    {
        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();
        /// <summary>
        /// Serializes the check-and-start of the auto-protection task so concurrent metadata
        /// fetches cannot start two passes at once.
        /// </summary>
        private readonly object _autoprotectionTaskGate = new object();

        /// <summary>
        /// Null until the first metadata fetch. Replaced only after the previous pass has
        /// completed.
        /// </summary>
        private Task _autoprotectionTask;

        public EsxServerAgent(Guid agentId, IAgentClient agentClient, MachineFlags machineFlags)
            : base(agentId, agentClient, machineFlags)
        {
        }

        [ExternalDependency]
        public IVSphereService VSphereService { get; set; }

        [ExternalDependency]
        public IBackgroundJobsOrganizer BackgroundJobsOrganizer { get; set; }

        public override AgentType AgentType => AgentType.EsxServer;

        /// <summary>
        /// Always adds the VirtualCenter flag to the base flags, even when IsVirtualCenter is
        /// false.
        /// </summary>
        public override MachineFlags MachineFlags => base.MachineFlags | MachineFlags.VirtualCenter;

        /// <summary>
        /// Rebuilt on every access by scanning all VM agents in the provider for a reference back
        /// to this instance. Two calls in a row each scan again and each return a new list.
        /// </summary>
        public ICollection<IEsxVirtualMachineAgent> VirtualMachineAgents => AgentsProvider.EsxVirtualMachineAgents.Values
                                                                                          .Where(x => x.EsxServerAgent == this)
                                                                                          .ToList();

       /// <summary>
       /// Treated as false when no ESX protection settings are stored.
       /// </summary>
       public bool IsVirtualCenter
        {
            get
            {
                var esxServerProtectionSettings = Configuration.EsxServerProtectionSettings.Get();

                return esxServerProtectionSettings != null && esxServerProtectionSettings.IsVirtualCenter;
            }
        }

        protected override bool IsPossibleConvertToClusterOrAgent => false;

        /// <summary>
        /// Resolved from the vSphere service on every access. It is null when the returned server
        /// does not implement IEsxServerInternal, so callers read it once into a local and
        /// null-check it.
        /// </summary>
        private IEsxServerInternal EsxServerInternal => VSphereService.GetEsxServer(Descriptor) as IEsxServerInternal;

        /// <summary>
        /// The cancellation check comes after the base fetch, so a cancelled request does not start
        /// auto-protection. Auto-protection only starts a background task, and the metadata is
        /// returned without waiting for it.
        /// </summary>
        public override AgentMetadata GetMetadata(CancellationToken cancellationToken)
        {
            _logger.Debug("Getting ESX metadata for {0}", DisplayName);

            var metadata = base.GetMetadata(cancellationToken);
            cancellationToken.ThrowIfCancellationRequested();

            StartAutoProtectVirtualMachines();

            return metadata;
        }

        /// <summary>
        /// Only sets the back-reference. No list is kept here, and VirtualMachineAgents finds the
        /// agent through that reference.
        /// </summary>
        public void AddVirtualMachineAgent(IEsxVirtualMachineAgent virtualMachineAgent)
        {
            virtualMachineAgent.EsxServerAgent = this;
            _logger.Debug("Added ESX virtual machine agent '{0}' to the ESX server agent '{1}'", virtualMachineAgent.DisplayName, DisplayName);
        }

        /// <summary>
        /// Each VM agent's own summary is nested into the server's summary, in VirtualMachineAgents
        /// order.
        /// </summary>
        public override AgentInfoSummary GetInfoSummary()
        {
            var summary = base.GetInfoSummary();

            foreach (var vm in VirtualMachineAgents)
            {
                summary.VirtualMachinesInfo.Add(vm.GetInfoSummary());
            }
            
            return summary;
        }

        /// <summary>
        /// Forwards its arguments by position, so cleanupAgent becomes deleteRecoveryPoints and
        /// notifyCores becomes keepTrackingChanges.
        /// </summary>
        void IEsxServerAgent.Delete(bool cleanupAgent, bool notifyCores)
        {
            Delete(cleanupAgent, notifyCores);
        }

        /// <summary>
        /// Active add-VM jobs for this agent are cancelled first so they do not add VM agents while
        /// deletion runs. The wait is capped at three hours, and its result is ignored, so deletion
        /// continues even after a timeout.
        /// </summary>
        public override void Delete(bool deleteRecoveryPoints, bool keepTrackingChanges = false)
        {
            _logger.Debug("Removing ESX server agent {0}", Id);

            var jobIs = JobIs.ForAgent(Id).And(JobIs.OfType<AddEsxVirtualMachineAgentsJob>()).And(JobIs.Active);
            BackgroundJobsOrganizer.CancelWhere(jobIs).Wait(TimeSpan.FromHours(3));

            // If any VM agent fails to delete, the error is logged and rethrown. Parallel.ForEach
            // then throws an AggregateException, base.Delete is never reached, and the server
            // agent stays in place.
            Parallel.ForEach(
                VirtualMachineAgents, 
                virtualMachineAgent =>
                {
                    try
                    {
                        virtualMachineAgent.Delete(deleteRecoveryPoints, keepTrackingChanges);
                        _logger.Debug("ESX virtual machine agent '{0}' removed from ESX server agent {1}", virtualMachineAgent.Id, Id);
                    }
                    catch (Exception ex)
                    {
                        _logger.ErrorException(ex, "Unable delete ESX virtual machine agent {0} with id {1}", virtualMachineAgent.DisplayName, virtualMachineAgent.Id);
                        throw;
                    }
                });

            // Only deleteRecoveryPoints is passed on, so the base call uses its own default for
            // keepTrackingChanges.
            base.Delete(deleteRecoveryPoints);

            _logger.Info("ESX server agent {0} was deleted successfully", Id);
        }

        /// <summary>
        /// Builds a new client from the supplied descriptor first. Through that client it stores
        /// the new credentials and marks the agent Active.
        /// </summary>
        public override void Repair(AgentDescriptor agentDescriptor)
        {
            try
            {
                SetAgentClient(AgentClientFactory.Create(agentDescriptor));

                this.AgentClientSend(() =>
                {
                    Configuration.ProtectionSettings.Change(settings =>
                    {
                        settings.Credentials = agentDescriptor.Credentials;
                        settings.MetadataCredentials.DefaultCredentials = agentDescriptor.MetadataCredentials.DefaultCredentials;
                    });

                    SetAgentStatus(AgentStatus.Active);

                    return Status;
                });
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException(SafeFormatter.Format(AgentsLocalization.Culture, AgentsLocalization.AgentPairingError, Descriptor.HostUri), ex);
            }
        }

        public override void ReloadAgentClientHost(IAgentClientFactory agentClientFactory)
        {
            SetAgentClient(agentClientFactory.Create(Descriptor));

            // Status follows reachability through the freshly created client, so an unreachable
            // host is marked Disconnected rather than failing.
            var status = IsReachable() ? AgentStatus.Active : AgentStatus.Disconnected;
            SetAgentStatus(status, true);
        }

        /// <summary>
        /// Candidates are agents of plain Agent type with no parent that report being a VMware
        /// virtual machine. Each candidate's network info is computed once, before matching starts.
        /// </summary>
        public IEnumerable<IProtectedAgent> FindAgentsForAssociation()
        {
            var esxServer = EsxServerInternal;
            if (esxServer == null)
            {
                _logger.Warn("Unable to find agents for association because no ESXi/vCenter server available");
                return Enumerable.Empty<IProtectedAgent>();
            }

            if (esxServer.VirtualMachines == null || esxServer.VirtualMachines.Any() == false)
            {
                _logger.Warn("Unable to find agents for association because no virtual machine(s) available");
                return Enumerable.Empty<IProtectedAgent>();
            }

            var matchedVms = new List<IProtectedAgent>();
            var notAssociatedPhysicalVirtualMachineAgents = AgentsProvider.ProtectedAgents.Values
                            .Where(a => a.AgentType == AgentType.Agent && a.ParentAgentId == Guid.Empty && a.IsVirtual && a.VirtualMachineType == VirtualMachineType.VMwareVirtualMachine)
                            .Select(a => new Tuple<IProtectedAgent, NetworkInfo>(a, GetNetworkInfo(a)))
                            .ToList();
            var esxVirtualMachines = esxServer.VirtualMachines.ToList();

            // For each VM summary, the first remaining candidate whose network info matches the VM
            // name, host name or IP is taken and removed from the pool. This way each agent is
            // matched to at most one VM. With 5 VMs and 2 candidates, the loop stops as soon as
            // both candidates are matched.
            foreach (var virtualMachine in esxVirtualMachines.Select(x => x.GetSummary(false)))
            {
                if (notAssociatedPhysicalVirtualMachineAgents.Count == 0)
                {
                    break;
                }

                var matchedAgent = notAssociatedPhysicalVirtualMachineAgents.FirstOrDefault(a => a.Item2.Any(virtualMachine.Name, virtualMachine.HostName, virtualMachine.Ip));
                if (matchedAgent != null)
                {
                    notAssociatedPhysicalVirtualMachineAgents.Remove(matchedAgent);
                    matchedVms.Add(matchedAgent.Item1);
                }
            }

            return matchedVms;
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
        }

        /// <summary>
        /// Ignores events for other agents and events without ESX server metadata. Otherwise it
        /// runs the base handling, then saves the reported management server address into the ESX
        /// protection settings.
        /// </summary>
        protected override void OnMetadataChanged(object sender, MetadataCacheServiceEventArgs args)
        {
            var metadata = args.AgentMetadata;
            if (metadata == null || metadata.EsxServerMetadata == null || args.Agent.Id != Id)
            {
                return;
            }

            base.OnMetadataChanged(sender, args);

            Configuration.EsxServerProtectionSettings.Change(
                s => { s.ManagementServerAddress = metadata.EsxServerMetadata.ManagementServerAddress; });
        }

        /// <summary>
        /// Empty override, so version changes trigger none of the base class's handling for this
        /// agent type.
        /// </summary>
        protected override void OnAgentVersionChanged(AgentMetadata agentMetadata)
        {
        }

        /// <summary>
        /// Host URI is null when the agent has no descriptor, and the FQDN is null when no cached
        /// metadata exists. Both are passed on to NetworkHelper as they are.
        /// </summary>
        private static NetworkInfo GetNetworkInfo(IProtectedAgent a)
        {
            var hostUri = a.Descriptor?.HostUri;
            var metadata = a.GetCachedMetadata(false);
            var fullyQualifiedDomainName = metadata == null ? null : metadata.FullyQualifiedDomainName;

            return NetworkHelper.GetNetworkInfo(hostUri, fullyQualifiedDomainName);
        }

        /// <summary>
        /// Double-checked start: the unlocked test skips the lock in the common case, and the
        /// repeat under the lock stops two callers from both starting a task. Reaching the debug
        /// log means a pass is still running.
        /// </summary>
        private void StartAutoProtectVirtualMachines()
        {
            if (_autoprotectionTask == null || _autoprotectionTask.IsCompleted)
            {
                lock (_autoprotectionTaskGate)
                {
                    if (_autoprotectionTask == null || _autoprotectionTask.IsCompleted)
                    {
                        _autoprotectionTask = Task.Factory
                            .StartNew(AutoProtectVirtualMachines)
                            .IgnoreExceptions();
                        return;
                    }
                }
            }

            _logger.Debug("Unable to start auto-protection for the agent '{0}' because another auto-protection task is already running", DisplayName);
        }

        /// <summary>
        /// Runs in order: pick a repository, resolve the server, filter its VMs, then push a single
        /// job. vCenter and InvalidOperation errors are logged as warnings and swallowed. Any other
        /// error is logged and rethrown.
        /// </summary>
        private void AutoProtectVirtualMachines()
        {
            try
            {
                var repository = FindRepositoryForAutoprotection();
                if (repository == null)
                {
                    _logger.Warn("Unable to proceed with auto-protection because no suitable repository was found");
                    return;
                }

                var esxServer = EsxServerInternal;
                if (esxServer == null)
                {
                    _logger.Warn("Unable to proceed with auto-protection because no ESXi/vCenter server available");
                    return;
                }

                // Each VM's short summary is taken once here and reused by every filter step.
                var vms = esxServer.VirtualMachines
                    .Select(VirtualMachineData.Create)
                    .Where(ShouldProtect)
                    .ToList();
                if (vms.Count == 0)
                {
                    _logger.Debug("No virtual machines found for auto-protection");
                    return;
                }

                var request = GetEsxVirtualMachineAgentsJobRequest(vms, repository);
                BackgroundJobService.PushJobToStart(request);
            }
            catch (Common.Contracts.Virtualization.VcenterException exception)
            {
                _logger.WarnException(exception, "Unable to start auto-protection for the agent '{0}'", DisplayName);
            }
            catch (InvalidOperationException exception)
            {
                _logger.WarnException(exception, "Unable to start auto-protection for the agent '{0}'", DisplayName);
            }
            catch (Exception exception)
            {
                _logger.WarnException(exception, "Unexpected error during auto-protection for the agent '{0}'", DisplayName);
                throw;
            }
        }

        /// <summary>
        /// Checks run in order and stop at the first that rejects the VM. IsAlreadyProtected also
        /// updates the stored location of an already protected VM, so that update happens for every
        /// VM on a supported host. Templates, missing settings and a missing auto-protected object
        /// list all reject the VM.
        /// </summary>
        private bool ShouldProtect(VirtualMachineData vm)
        {
            if (!IsHostSupported(vm))
            {
                return false;
            }

            if (IsAlreadyProtected(vm))
            {
                return false;
            }

            if (IsProtectionInProgress(vm.Summary))
            {
                return false;
            }

            if (vm.EsxVirtualMachine.Configuration.NativeConfig.template)
            {
                return false;
            }

            var esxServerProtectionSettings = Configuration.EsxServerProtectionSettings.Get();
            if (esxServerProtectionSettings == null)
            {
                return false;
            }

            var autoProtectedObjects = esxServerProtectionSettings.AutoProtectedObjects;
            if (autoProtectedObjects == null)
            {
                return false;
            }

            // Active export jobs are read again for each VM, so a VM currently being exported to
            // this server is not auto-protected.
            var exportJobs = BackgroundJobsProvider.GetActiveJobs<ExportJob>();
            if (exportJobs.Any(exportJob => IsExportJobForVirtualMachine(vm.EsxVirtualMachine, exportJob)))
            {
                return false;
            }

            var esxServer = EsxServerInternal;
            return autoProtectedObjects.Any(parent => ShouldProtect(vm.EsxVirtualMachine, esxServer, parent));
        }

        /// <summary>
        /// A missing host or an unknown product version counts as unsupported, as does any version
        /// below the minimum.
        /// </summary>
        private static bool IsHostSupported(VirtualMachineData vm)
        {
            var host = vm.EsxVirtualMachine.HostSystem;
            if (host == null || host.ProductVersion == null || host.ProductVersion < EsxServer.MinSupportedEsxServerVersionForProtect.MinSupportedVersion)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// An export counts only when its target is a VMware ESX location with the same resource
        /// pool id and the same VM name.
        /// </summary>
        private static bool IsExportJobForVirtualMachine(IEsxVirtualMachine vm, ExportJob exportJob)
        {
            if (exportJob == null || exportJob.Request == null || vm == null)
            {
                return false;
            }

            var location = exportJob.Request.Location as VmwareEsxVirtualMachineLocation;
            if (location == null)
            {
                return false;
            }

            return location.ResourcePoolId == vm.ResourcePoolId && location.Name == vm.Name;
        }

        /// <summary>
        /// The ignore list is checked first and always wins. If the server knows the object's id,
        /// the VM qualifies when it is anywhere beneath that object in the hierarchy. Otherwise
        /// only a direct parent, folder or resource pool id match counts, so a VM two levels below
        /// an unknown folder is not protected.
        /// </summary>
        private static bool ShouldProtect(IEsxVirtualMachine vm, IEsxServerInternal esxServer, EsxAutoProtectedObject autoProtectedObject)
        {
            if (autoProtectedObject.IgnoredVirtualMachines != null && autoProtectedObject.IgnoredVirtualMachines.Contains(vm.Uuid))
            {
                return false;
            }

            if (esxServer != null && esxServer.AllObjects.ContainsKey(autoProtectedObject.Id))
            {
                return vm.IsDescendantOf(esxServer.AllObjects[autoProtectedObject.Id]);
            }

            return (vm.ParentId == autoProtectedObject.Id) || (vm.FolderId == autoProtectedObject.Id) || vm.ResourcePoolId == autoProtectedObject.Id;
        }

        /// <summary>
        /// A VM is treated as protected when its cached agent id belongs to one of this server's VM
        /// agents.
        /// </summary>
        private bool IsAlreadyProtected(VirtualMachineData vm)
        {
            var agent = VirtualMachineAgents.FirstOrDefault(a => a.Id == vm.EsxVirtualMachine.GetCachedAgentId());
            if (agent == null)
            {
                return false;
            }

            UpdateVmLocationIfNeeded(vm.Summary, agent);

            return true;
        }

        /// <summary>
        /// Keeps the agent pointing at the VM after it moves: the stored host URI is rewritten
        /// whenever it differs from the VM's current location URI.
        /// </summary>
        private static void UpdateVmLocationIfNeeded(EsxVirtualMachineSummary vm, IEsxVirtualMachineAgent agent)
        {
            if (agent.Descriptor.HostUri != vm.Location.Uri)
            {
                agent.Configuration.ProtectionSettings.Change(s => { s.HostUri = vm.Location.Uri; });
            }
        }

        /// <summary>
        /// Protection counts as in progress when any active add-VM job request includes a VM
        /// descriptor whose host URI equals this VM's location URI. That URI is the same value
        /// GetVirtualMachineProtectionRequest puts on each descriptor.
        /// </summary>
        private bool IsProtectionInProgress(EsxVirtualMachineSummary vm)
        {
            return BackgroundJobsProvider.ActiveJobs.Any(x =>
            {
                var jobRequest = x.Request as AddEsxVirtualMachineAgentsJobRequest;
                if (jobRequest == null)
                {
                    return false;
                }

                return jobRequest.VirtualMachines.Any(rvm => rvm.Descriptor.HostUri == vm.Location.Uri);
            });
        }

        /// <summary>
        /// One request covers all selected VMs, is marked as auto-protected and is tied to this
        /// server's id. Its parallelism comes from the vSphere configuration.
        /// </summary>
        private AddEsxVirtualMachineAgentsJobRequest GetEsxVirtualMachineAgentsJobRequest(IEnumerable<VirtualMachineData> vms, IRepository repository)
        {
            var request = new AddEsxVirtualMachineAgentsJobRequest();

            request.ParallelProtectVirtualMachineJobsCount = VSphereService.ReadConfiguration().ParallelProtectVirtualMachineJobsCount;
            request.AgentIds.Add(Id);

            request.IsAutoProtected = true;

            foreach (var vm in vms)
            {
                request.VirtualMachines.Add(GetVirtualMachineProtectionRequest(vm.Summary, repository));
            }

            return request;
        }

        /// <summary>
        /// The VM descriptor reuses the server's credentials. Its host URI is then replaced with
        /// the VM's location URI, which is the key that the in-progress and location checks compare
        /// against.
        /// </summary>
        private AddAgentRequest GetVirtualMachineProtectionRequest(EsxVirtualMachineSummary virtualMachine, IRepository repository)
        {
            var userName = Descriptor.Credentials.UserName;
            var password = Descriptor.Credentials.PasswordDecrypted;
            var descriptor = AgentDescriptor.GetEsxVirtualMachineDescriptor(userName, password, virtualMachine.Name, virtualMachine.HostName, 0, 22, true);
            descriptor.HostUri = virtualMachine.Location.Uri;

            var agentEsxServerProtectionSettings = Configuration.EsxServerProtectionSettings.Get();
            var protectionConfiguration = Configuration.OfProtection.Get();
            var protectionGroups = protectionConfiguration.ProtectionGroups;
            // A server-level auto-protect schedule, when set, replaces all configured protection
            // groups with a single group using that schedule.
            if (agentEsxServerProtectionSettings != null && agentEsxServerProtectionSettings.AutoProtectedTransferScheduleConfiguration != null)
            {
                protectionGroups = new AgentProtectionGroupConfigurationCollection
                {
                    new AgentProtectionGroupConfiguration
                    {
                        TransferScheduleConfiguration = agentEsxServerProtectionSettings.AutoProtectedTransferScheduleConfiguration,
                    }
                };
            }

            var pauseConfiguration = protectionConfiguration.PauseConfiguration;
            // The auto-protect pause settings win only when they are set and their type is not
            // None. Otherwise the agent's own pause configuration is kept.
            if (agentEsxServerProtectionSettings != null && agentEsxServerProtectionSettings.AutoProtectedPauseConfiguration != null &&
                agentEsxServerProtectionSettings.AutoProtectedPauseConfiguration.PauseType != ProtectionPauseType.None)
            {
                pauseConfiguration = agentEsxServerProtectionSettings.AutoProtectedPauseConfiguration;
            }

            // Default protection configuration is requested only when no protection groups are
            // left.
            var request = new AddAgentRequest
            {
                Descriptor = descriptor,
                FillWithDefaultProtectionConfiguration = protectionGroups.Any() == false,
                AgentProtectionConfiguration = new AgentProtectionConfiguration
                {
                    StorageConfiguration = new AgentProtectionStorageConfiguration
                    {
                        RepositoryId = repository.Id,
                        EncryptionKeyId = EncryptionKeyId
                    },
                    PauseConfiguration = pauseConfiguration,
                    ProtectionGroups = protectionGroups
                }
            };

            return request;
        }

        /// <summary>
        /// Falls back in order: this server's own repository, then the repository of the first VM
        /// agent, then the protection repository with the most available space. It returns null
        /// when none exists, and auto-protection then stops.
        /// </summary>
        private IRepository FindRepositoryForAutoprotection()
        {
            if (Repository != null)
            {
                return Repository;
            }

            if (VirtualMachineAgents.Any())
            {
                return VirtualMachineAgents.First().Repository;
            }

            var allRepositories = RepositoriesProvider.AllProtectionRepositories.Values.OrderByDescending(r => r.TotalAvailable);
            return allRepositories.FirstOrDefault();
        }

        /// <summary>
        /// Pairs a VM with the short summary taken once at creation.
        /// </summary>
        private class VirtualMachineData
        {
            public IEsxVirtualMachine EsxVirtualMachine { get; private set; }
            public EsxVirtualMachineSummary Summary { get; private set;  }

            public static VirtualMachineData Create(IEsxVirtualMachine vm)
            {
                return new VirtualMachineData { EsxVirtualMachine = vm, Summary = vm.GetShortSummary() };
            }
        }
    }
}
