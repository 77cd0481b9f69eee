/*
 * Registers a Hyper-V server or cluster as a protected agent, then protects the chosen virtual
 * machines and their shared virtual disks through child background jobs, and finally stores the
 * server's auto-protection settings. DoJob fixes the order: it creates the server agent and stores
 * its id, reads server metadata, rewrites VM request ids to match that metadata, and builds and
 * runs the VM protection children in parallel. Shared-disk children run after that, one at a time,
 * and the settings are saved last. Progress is the count of completed children, recalculated on
 * every child change. TotalWork is seeded in InitializeJobInternal and grows by one for each
 * push-install or SMB protection child. On cancellation or failure, TotalWork is set to Progress
 * before rethrowing.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Concurrent.Partitioners;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Security;
using System.ServiceModel;
using System.Threading;
using System.Threading.Tasks;

using JetBrains.Annotations;

using Replay.Common.Contracts;
using Replay.Common.Contracts.CollectionAlgorithms;
using Replay.Common.Contracts.Metadata;
using Replay.Common.Contracts.Metadata.Cluster;
using Replay.Common.Contracts.Metadata.Storage;
using Replay.Common.Contracts.Virtualization.HyperV;
using Replay.Common.Contracts.Virtualization.HyperV.Protection;
using Replay.Common.Contracts.WmiApi.Services;
using Replay.Common.Implementation.Utilities;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.Agents.Jobs;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.HyperV;
using Replay.Core.Contracts.HyperV.Agents;
using Replay.Core.Contracts.Limitation;
using Replay.Core.Contracts.PushInstall;
using Replay.Core.Contracts.Transfer;
using Replay.Core.Contracts.Transfer.TransferSchedule;
using Replay.Core.Contracts.Utilities;
using Replay.Core.Implementation.BackgroundJobs;
using Replay.Core.Implementation.PushInstall;
using Replay.Core.Implementation.VSphere;
using Replay.Localization.Base.Contracts;
using Replay.Reporting.Contracts;

namespace Replay.Core.Implementation.HyperV
{
    /// <summary>
    /// Protect all Hyper-V Virtual machines
    /// </summary>
    [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling", Justification = "We need all of these dependencies")]
    [BackgroundJobStaticInfo(BackgroundJobType.AddHyperVServerAgent, IsCancelable = true, JobProgressUnitName = "machines")]
    public class AddHyperVServerAgentAutoDeployJob : ParentBackgroundJob, IPushInstallJob, ISmbServerProtector
    {
        /// <summary>
        /// Set in DoJob from the newly created server agent and passed as ServerId to every VM
        /// protection child, so it must be assigned before CreateProtectVirtualMachineChildJobs
        /// runs; until then it holds the Guid default.
        /// </summary>
        private Guid _hyperVServreAgentId;

        public AddHyperVServerAgentAutoDeployJob(AddHyperVServerAgentAutoDeployJobRequest request)
            : base(request)
        {
        }

        /// <summary>
        /// Override the Request member, so our code always knows of what type it is
        /// </summary>
        [NotNull]
        public new AddHyperVServerAgentAutoDeployJobRequest Request
        {
            get
            {
                // The cast holds because the only constructor accepts
                // AddHyperVServerAgentAutoDeployJobRequest and passes it straight to the base.
                return (AddHyperVServerAgentAutoDeployJobRequest)base.Request;
            }
        }

        /// <summary>
        /// Job instance builder.
        /// </summary>
        [UsedImplicitly, ExternalDependency]
        public IBackgroundJobInstanceBuilder BackgroundJobInstanceBuilder { get; set; }

        /// <summary>
        /// Gets or sets the version limitation manager.
        /// </summary>
        [UsedImplicitly, ExternalDependency]
        public IVersionLimitationManager VersionLimitationManager { get; set; }

        /// <summary>
        /// Push install service.
        /// </summary>
        [UsedImplicitly, ExternalDependency]
        public IPushInstallService PushInstallService { get; set; }

        /// <summary>
        /// Background job service.
        /// </summary>
        [UsedImplicitly, ExternalDependency]
        public IBackgroundJobService BackgroundJobService { get; set; }

        /// <summary>
        /// HyperV WMI service.
        /// </summary>
        [UsedImplicitly, ExternalDependency]
        public IHyperVWmiService HyperVWmiService { get; set; }

        /// <summary>
        /// HyperV agents service.
        /// </summary>
        [UsedImplicitly, ExternalDependency]
        public IHyperVAgentsService HyperVAgentsService { get; set; }

        /// <summary>
        /// Service to select the state of the replay agent service on the target machine.
        /// </summary>
        [UsedImplicitly, ExternalDependency]
        public IAgentServiceStateSelector AgentServiceStateSelector { get; set; }

        /// <summary>
        /// Agent provider.
        /// </summary>
        [UsedImplicitly, ExternalDependency]
        public IAgentsProvider AgentsProvider { get; set; }

        /// <summary>
        /// Job action that performs the real job.
        /// </summary>
        protected override Action JobActionInternal { get { return DoJob; } }

        /// <summary>
        /// Builds a descriptor for the SMB host from the caller's credentials and port. It creates
        /// an optional push-install child and an AddAgentJob protection child, then runs them
        /// synchronously in that order, so protection starts only after any install has finished.
        /// Each child created adds one to TotalWork.
        /// </summary>
        public void RunProtectSmbServerChildJob(AgentDescriptor agentDescriptor, string serverHost, AgentProtectionStorageConfiguration storageConfig)
        {
            try
            {
                // The server host string is used for both host and display name, and the port is
                // copied from the calling agent's HostUri.
                AgentDescriptor smbServerDescriptor = AgentDescriptor.GetProtectedAgentDescriptor(agentDescriptor.Credentials.UserName, agentDescriptor.Credentials.PasswordDecrypted, serverHost, serverHost, (uint)agentDescriptor.HostUri.Port, 22, true);
                // The flag is set on the shared descriptor object before either child request is
                // built, so both children receive it.
                smbServerDescriptor.MachineFlags |= MachineFlags.AutoAgentDeployedServer;

                // This is null when GetPushInstallMachines drops the host; with
                // upgradeIfApplicable false, that happens whenever the agent service there is
                // already Running.
                IAgentPushInstallJob installJob = CreateDeployAgentOnSmbServerChildJob(smbServerDescriptor);
                // Both children are already added to ChildJobs and counted in TotalWork at this
                // point, before the cancellation check below.
                IChildBackgroundJob protectionJob = CreateProtectSmbServerChildJob(smbServerDescriptor, storageConfig);

                CancellationToken.ThrowIfCancellationRequested();

                // The install is waited on first, so the protection job cannot start against a
                // host whose agent is still being deployed.
                if (installJob != null)
                {
                    installJob.StartJob();
                    installJob.Wait();
                }

                //// Start Add agent service job for server.
                protectionJob.StartJob();
                protectionJob.Wait();
            }
            catch (OperationCanceledException)
            {
                // Setting TotalWork to Progress makes the reported count end at what finished,
                // e.g. 3 of 5 becomes 3 of 3, and the rethrow passes cancellation up to the
                // caller.
                Logger.Warn("Protect SMB server job has been cancelled for '{0}' machine.", serverHost);
                
                // This is made for Status Reasons
                TotalWork = Progress;
                throw;
            }
            catch (Exception e)
            {
                // Any other failure is logged with the host name, and the progress total is
                // trimmed in the same way before the exception is rethrown unchanged.
                Logger.ErrorException(e, "Protect SMB server job has been failed for '{0}' machine.", serverHost);

                // This is made for Status Reasons
                TotalWork = Progress;
                throw;
            }
        }

        /// <summary>
        /// Handles child job state change.
        /// </summary>
        /// <param name="sender">Job sender.</param>
        /// <param name="args">Event arguments.</param>
        protected override void OnChildJobChanged(object sender, BackgroundJobEventArgs args)
        {
            // Counts over an array snapshot of ChildJobs. Every kind of child counts, VM, shared
            // disk, push install or SMB, so with two of five children complete Progress becomes 2.
            var childJobs = ChildJobs.ToArray();
            Progress = (ulong)childJobs.Count(job => job.Status.IsCompleted());
        }

        /// <summary>
        /// Before the job is scheduled, configure default values.
        /// </summary>
        protected override void InitializeJobInternal()
        {
            // Only one branch applies, and VMs take priority: with 4 VMs and 2 shared disks
            // requested, TotalWork is 4 and the disks are not added to it.
            if (Request.AddHyperVServerRequest.VirtualMachinesToProtect.Any())
            {
                Summary = SafeFormatter.Format(VSphereLocalization.Culture, VSphereLocalization.ProtectingVirtualMachines, Request.AddHyperVServerRequest.VirtualMachinesToProtect.Count);
                TotalWork = (ulong)Request.AddHyperVServerRequest.VirtualMachinesToProtect.Count;
            }
            else if (Request.AddSharedVirtualDisks.Any())
            {
                Summary = SafeFormatter.Format(VSphereLocalization.Culture, HyperVLocalization.ProtectingSharedVirtualDisks, Request.AddSharedVirtualDisks.Count);
                TotalWork = (ulong)Request.AddSharedVirtualDisks.Count;
            }
            else
            {
                // When neither list has items, the job is one unit of work standing for the server
                // itself.
                Summary = HyperVLocalization.ProtectingHyperVServer;
                TotalWork = 1;
            }
        }

        /// <summary>
        /// Add the Hyper-V agent.
        /// </summary>
        private void DoJob()
        {
            // Checked before AddHyperVServerAgent, so a cancelled job makes no server-side change.
            CancellationToken.ThrowIfCancellationRequested();
            
            // Create a Hyper-V server agent.
            var hyperVServerAgent = HyperVAgentsService.AddHyperVServerAgent(DataContractCloning.Clone(Request.AddHyperVServerRequest));
            
            // Stored for CreateProtectVirtualMachineChildJobs, which reads the field rather than
            // taking a parameter.
            _hyperVServreAgentId = hyperVServerAgent.Id;

            // For a clustered server, metadata and the shared-disk ServerId come from the cluster
            // agent; otherwise they come from the server agent. The cast gives both ?? operands
            // the IProtectedAgent type.
            IProtectedAgent agentToGetMetadataFor = (IProtectedAgent)hyperVServerAgent.ClusterAgent ?? hyperVServerAgent;
            CancellationToken.ThrowIfCancellationRequested();
            // Prefers cached metadata and fetches live metadata with this job's token only when
            // the cache returns null.
            var serverMetadata = agentToGetMetadataFor.GetCachedMetadata(true) ?? agentToGetMetadataFor.GetMetadata(this.CancellationToken);
            // Ids of every VM on the server are captured here, before any request is edited;
            // ConfigureAutoProtectionSettings later subtracts the protected ones.
            var allVirtualMachineIds = serverMetadata.HyperVServerMetadata.VirtualMachines.Select(x => x.Id).ToList();

            // Update ids of Virtual machines requests with real Machine ids.
            UpdateVirtualMachineProtectionRequest(Request.AddHyperVServerRequest, serverMetadata.HyperVServerMetadata);

            // Create protect virtual machines jobs.
            CreateProtectVirtualMachineChildJobs();

            CancellationToken.ThrowIfCancellationRequested();

            // Run virtual machine protection child jobs.
            RunVirtualMachineProtectionChildJobs();

            // Parsed again from each request's HostUri, which
            // UpdateVirtualMachineProtectionRequest has replaced with the summary's FullPath for
            // matched VMs. Requests skipped as already protected are included too. Guid.Parse
            // throws FormatException if the location part is not a Guid.
            List<Guid> protectedVirtualMachineIds = Request.AddHyperVServerRequest.VirtualMachinesToProtect.Select(x => Guid.Parse(HyperVVMLocation.GetMachineIdFromLocation(x.Descriptor.HostUri))).ToList();

            // Create protect shared vhdx child jobs.
            CreateProtectSharedVhdxChildJob(
                protectedVirtualMachineIds, 
                agentToGetMetadataFor.Id);

            // Checked between the VM and shared-disk phases so that a cancel stops the job before
            // any disk job starts.
            CancellationToken.ThrowIfCancellationRequested();

            // Run protect shared vhdx child jobs.
            RunProtectShadredVhdxChildJob();

            // Runs even when some children failed, so the ignored-VM list always reflects the
            // requested selection, not the job outcomes.
            ConfigureAutoProtectionSettings(hyperVServerAgent, allVirtualMachineIds, protectedVirtualMachineIds);

            // Only children with status Failed are gathered; cancelled ones are not.
            var failedJobs = ChildJobs.Where(job => job.Status == JobStatus.Failed).ToList();
            if (failedJobs.Any())
            {
                // The failure is recorded on the job rather than thrown, so the cancellation check
                // and the metadata refresh below still run.
                FailureReasonException = new AggregateException(failedJobs.Select(job => job.FailureReasonException));
                Status = JobStatus.Failed;
            }

            CancellationToken.ThrowIfCancellationRequested();

            // The final step refreshes the metadata cache that was read at the start through
            // GetCachedMetadata.
            agentToGetMetadataFor.ForceMetadataCacheUpdate();
        }

        /// <summary>
        /// Automatically deploy replay agents on cluster nodes and hypervisors.
        /// </summary>
        [Conditional("CREATE_AND_RUN_DEPLOY_JOBS_IF_NEDED")]
        private void CreateAndRunAutoDeployJobsIfNeeded()
        {
            // Because of the Conditional attribute, calls to this method are compiled only when
            // that symbol is defined. At run time it still returns early unless the request
            // enables auto deploy.
            if (!Request.AddHyperVServerRequest.IsAutoDeployEnabled)
            {
                Logger.Debug("Auto deploy is not enabled skipping it");
                return;
            }

            Logger.Debug("Starting auto deploy job(s)");

            // One push-install child is created for each machine needing an install or upgrade,
            // and they are run only if at least one child exists.
            CreateDeployChildJobs();

            if (ChildJobs.Any())
            {
                RunDeployChildJobs();
            }
        }

        /// <summary>
        /// Shared-disk children run one at a time in creation order, each started and awaited. Only
        /// cancellation is caught here; other exceptions leave DoJob directly.
        /// </summary>
        private void RunProtectShadredVhdxChildJob()
        {
            // This is a lazy query filtered by the runtime type ProtectSharedVhdxJob, evaluated
            // when the foreach starts.
            var protectShardedVhdXJobs = ChildJobs.Where(job => job is ProtectSharedVhdxJob);
            foreach (var protectShardedVhdXJob in protectShardedVhdXJobs)
            {
                try
                {
                    CancellationToken.ThrowIfCancellationRequested();
                    protectShardedVhdXJob.StartJob();
                    protectShardedVhdXJob.Wait();
                }
                catch (OperationCanceledException)
                {
                    // Logs the same Progress and TotalWork pair, then trims the total and
                    // rethrows, as in the VM phase.
                    Logger.Warn("Protect shared disk job has been cancelled. Protected shared disks: {0} of {1}", this.Progress, this.TotalWork);

                    // This is made for Status Reasons
                    TotalWork = Progress;
                    throw;
                }
            }
        }

        /// <summary>
        /// Creates one ProtectSharedVhdxJob child per shared disk found. No TotalWork increment
        /// happens here.
        /// </summary>
        private void CreateProtectSharedVhdxChildJob(IEnumerable<Guid> protectedVirtualMachineIds, Guid hyperVClusterAgentId)
        {
            List<SharedVhdx> protectedSharedVhdx = GetProtectedMachinesSharedVhdx(protectedVirtualMachineIds);

            // The protection configuration comes from the first VM request; when no VMs were
            // requested, for example only AddSharedVirtualDisks, it is null.
            AddAgentRequest vmToProtect = Request.AddHyperVServerRequest.VirtualMachinesToProtect.FirstOrDefault();
            AgentProtectionConfiguration agentProtectionConfiguration = vmToProtect != null ? vmToProtect.AgentProtectionConfiguration : null;

            foreach (SharedVhdx sharedVhdx in protectedSharedVhdx)
            {
                IList<Guid> vmWithSharedDisks = sharedVhdx.VirtualMachinesWithSharedVhdx;
                // AgentIds lists every VM attached to the disk, and ServerId is the cluster or
                // server agent chosen in DoJob.
                var request = new ProtectSharedVhdxJobRequest
                {
                    ParentBackgroundJob = this,
                    AgentIds = new AgentIdsCollection(vmWithSharedDisks),
                    AgentProtectionConfiguration = agentProtectionConfiguration,
                    VolumesOnSharedDisk = sharedVhdx.VolumesOnDisk,
                    VirtualDiskPath = sharedVhdx.VirtualDiskPath,
                    ServerId = hyperVClusterAgentId,
                    VirtualDiskId = sharedVhdx.VirtualDiskId,
                    ProtectRelatedSmbServers = this.Request.ProtectRelatedSmbServers
                };

                var childJob = (IChildBackgroundJob)BackgroundJobInstanceBuilder.CreateJob(request);

                AddChildJob(childJob);
            }
        }

        /// <summary>
        /// Collects shared disks across the protected VMs, merged by VirtualDiskId. If VMs A and B
        /// share disk D, A's pass creates D with A's volume names, and B's pass only adds B to D's
        /// VM list, so volume names come from the first VM seen.
        /// </summary>
        private List<SharedVhdx> GetProtectedMachinesSharedVhdx(IEnumerable<Guid> protectedVirtualMachineIds)
        {
            List<SharedVhdx> sharedVhdx = new List<SharedVhdx>();
            foreach (Guid vmId in protectedVirtualMachineIds)
            {
                // VMs with no agent registered in AgentsProvider contribute no disks.
                if (!AgentsProvider.HyperVVirtualMachineAgents.ContainsKey(vmId))
                {
                    continue;
                }

                var vmAgent = AgentsProvider.HyperVVirtualMachineAgents[vmId];
                var vmMetadata = vmAgent.GetCachedMetadata(true) ?? vmAgent.GetMetadata(CancellationToken);

                // Keeps shared devices whose format is not Vmdk and groups them by disk, giving
                // one group per shared disk within this VM.
                var volumeGroups = vmMetadata.Volumes
                                             .Select(volume => volume as HyperVDeviceAsVolume)
                                             .Where(device => device.IsShared && device.VirtualDiskFormat != VirtualHardDiskFormat.Vmdk)
                                             .GroupBy(device => device.VirtualDiskId);

                foreach (var volumeGroup in volumeGroups)
                {
                    var existingSharedVhdx = sharedVhdx.FirstOrDefault(d => d.VirtualDiskId == volumeGroup.Key);
                    if (existingSharedVhdx != null)
                    {
                        existingSharedVhdx.VirtualMachinesWithSharedVhdx.Add(vmId);
                    }
                    else
                    {
                        var newDisk = new SharedVhdx
                        {
                            VirtualDiskId = volumeGroup.Key,
                            VirtualDiskPath = volumeGroup.Select(group => group.VirtualDiskPath).First()
                        };

                        newDisk.VolumesOnDisk.AddRange(volumeGroup.Select(group => group.Name));

                        newDisk.VirtualMachinesWithSharedVhdx.Add(vmId);

                        sharedVhdx.Add(newDisk);
                    }
                }
            }

            // Entries from AddSharedVirtualDisks are appended as given, with their own VM ids,
            // without the VirtualDiskId lookup used above.
            foreach (var additionalSharedVirtualDisk in Request.AddSharedVirtualDisks)
            {
                SharedVhdx disk = new SharedVhdx(additionalSharedVirtualDisk.VirtualDiskId, additionalSharedVirtualDisk.VirtualDiskPath);
                disk.VirtualMachinesWithSharedVhdx.AddRange(additionalSharedVirtualDisk.VirtualMachineIds);

                sharedVhdx.Add(disk);
            }

            return sharedVhdx;
        }

        [SuppressMessage("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode", Justification = "Uncalled only in Debug")]
        private void CreateDeployChildJobs()
        {
            var agentDescriptors = new List<AgentDescriptor>();
            // For a cluster, the targets are its nodes, read through WMI; otherwise the target is
            // the server descriptor itself.
            if (Request.AddHyperVServerRequest.Descriptor.MachineFlags.HasFlag(MachineFlags.Cluster))
            {
                agentDescriptors.AddRange(GetNodesAgentDescriptors(Request.AddHyperVServerRequest.Descriptor));
            }
            else
            {
                agentDescriptors.Add(Request.AddHyperVServerRequest.Descriptor);
            }

            // Passing true keeps machines with a running agent when an upgrade is available for
            // them.
            var machines = GetPushInstallMachines(agentDescriptors, true).ToList();

            foreach (var pushInstallMachine in machines)
            {
                var request = new AgentPushInstallJobRequest
                {
                    ParentBackgroundJob = this,
                    TargetMachine = pushInstallMachine
                };

                var childJob = (IAgentPushInstallJob)BackgroundJobInstanceBuilder.CreateJob(request);
                AddChildJob(childJob);
                // Each push-install child adds one unit to TotalWork, beyond the count set in
                // InitializeJobInternal.
                ++TotalWork;
            }
        }

        [SuppressMessage("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode", Justification = "Uncalled only in Debug")]
        private void RunDeployChildJobs()
        {
            // Concurrency is bounded by the push-install configuration, and the parent token stops
            // new iterations from starting once cancelled.
            var options = new ParallelOptions
            {
                CancellationToken = this.CancellationToken,
                MaxDegreeOfParallelism = PushInstallService.Configuration.MaxParallelInstalls
            };

            CancellationToken.ThrowIfCancellationRequested();

            // Iterates all ChildJobs, and each worker takes one job at a time through the
            // single-item partitioner.
            Parallel.ForEach(
                SingleItemPartitioner.Create(ChildJobs),
                options,
                childBackgroundJob =>
                {
                    var childJob = (IAgentPushInstallJob)childBackgroundJob;

                    try
                    {
                        childBackgroundJob.CancellationToken.ThrowIfCancellationRequested();
                        childJob.StartJob();
                        childJob.Wait();
                    }
                    catch (OperationCanceledException)
                    {
                        // A cancelled install is logged and swallowed so the remaining installs go
                        // on; parent-level cancellation is rethrown after the loop.
                        Logger.Warn("Hyper-V push install job for the agent '{0}' has been cancelled.", childJob.HostName);
                    }
                });

            CancellationToken.ThrowIfCancellationRequested();
        }

        /// <summary>
        /// Creates one child per VM request, each with a single agent id, and skips VMs whose id is
        /// already in AgentsProvider. This relies on ids having been rewritten to summary ids
        /// beforehand.
        /// </summary>
        private void CreateProtectVirtualMachineChildJobs()
        {
            foreach (var vmRequest in Request.AddHyperVServerRequest.VirtualMachinesToProtect)
            {
                if (this.AgentsProvider.HyperVVirtualMachineAgents.ContainsKey(vmRequest.Descriptor.Id))
                {
                    Logger.Debug("Hyper-V virtual machine '{0}' has been already protected. Skipping.", vmRequest.Descriptor.DisplayName);
                    continue;
                }

                var request = new ProtectHyperVVirtualMachineJobRequest
                {
                    ParentBackgroundJob = this,
                    AgentIds = new AgentIdsCollection { vmRequest.Descriptor.Id },
                    VirtualMachineAgentRequest = vmRequest,
                    ServerId = this._hyperVServreAgentId,
                    IsAutoProtected = Request.AddHyperVServerRequest.IsAutoProtected
                };

                var childJob = (IChildBackgroundJob)BackgroundJobInstanceBuilder.CreateJob(request);
                AddChildJob(childJob);
            }
        }

        private void RunVirtualMachineProtectionChildJobs()
        {
            // Parallelism comes from the request's ParallelProtectVirtualMachineJobsCount.
            var options = new ParallelOptions
            {
                CancellationToken = this.CancellationToken,
                MaxDegreeOfParallelism = Request.ParallelProtectVirtualMachineJobsCount
            };

            CancellationToken.ThrowIfCancellationRequested();

            // Selects only VM protection children; other children added earlier are not started
            // here.
            var vmProtectionJobs = ChildJobs.Where(job => job is ProtectHyperVVirtualMachineJob);

            Parallel.ForEach(
                SingleItemPartitioner.Create(vmProtectionJobs),
                options,
                childJob =>
                {
                    try
                    {
                        childJob.CancellationToken.ThrowIfCancellationRequested();
                        childJob.StartJob();
                        childJob.Wait();
                    }
                    catch (OperationCanceledException)
                    {
                        // This is made for Status Reasons
                        Logger.Warn("Hyper-V virtual machine agents job has been cancelled. Protected VM's: {0} of {1}", this.Progress, this.TotalWork);
                        // The rethrow ends the loop, and Parallel.ForEach reports exceptions
                        // thrown from the body wrapped in an AggregateException.
                        TotalWork = Progress;
                        throw;
                    }
                });
        }

        /// <summary>
        /// Builds one PushInstallMachine per descriptor with copied credentials and ports, storing
        /// the operating system returned by ValidateMachine. A machine is kept when its agent
        /// service is not Running, or when it is Running, upgradeIfApplicable is true and an
        /// upgrade is available. For nodes that are stopped, running-upgradable and
        /// running-current, with the flag set, the first two are returned.
        /// </summary>
        [SuppressMessage("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode", Justification = "Uncalled only in Debug")]
        private IEnumerable<PushInstallMachine> GetPushInstallMachines(IEnumerable<AgentDescriptor> agentDescriptors, bool upgradeIfApplicable)
        {
            List<PushInstallMachine> machines = new List<PushInstallMachine>();

            foreach (var agentDescriptor in agentDescriptors)
            {
                var pushInstallMachine = new PushInstallMachine
                {
                    DisplayName = agentDescriptor.DisplayName,
                    Credentials = new BaseCredentials { UserName = agentDescriptor.Credentials.UserName, PasswordDecrypted = agentDescriptor.Credentials.PasswordDecrypted },
                    DeployAction = DeployAction.Install,
                    IgnoreXPDriversReboot = true,
                    SshPort = agentDescriptor.SshPort,
                    Port = agentDescriptor.HostUri.Port,
                    HostName = agentDescriptor.HostName
                };

                pushInstallMachine.OperatingSystem = PushInstallService.ValidateMachine(pushInstallMachine);

                var agentServiceState = AgentServiceStateSelector.SelectAgentServiceState(pushInstallMachine);

                if (agentServiceState != State.Running)
                {
                    machines.Add(pushInstallMachine);
                    continue;
                }

                if (!upgradeIfApplicable)
                {
                    continue;
                }

                var upgradePreconditions = PushInstallService.GetUpgradePreconditions(pushInstallMachine);
                if (upgradePreconditions.IsUpgradeAvailable)
                {
                    machines.Add(pushInstallMachine);
                }
            }
            return machines;
        }

        [SuppressMessage("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode", Justification = "Uncalled only in Debug")]
        private IEnumerable<AgentDescriptor> GetNodesAgentDescriptors(AgentDescriptor nodeDescriptor)
        {
            List<AgentDescriptor> nodesAgentDescriptors = new List<AgentDescriptor>();
            var clusterSummary = HyperVWmiService.GetWmiHyperVServerSummary(nodeDescriptor);
            // One descriptor is built per cluster node name, reusing the cluster descriptor's
            // credentials, port and SSH port.
            nodesAgentDescriptors.AddRange(clusterSummary.ClusterNodes.Select(clusterNode => AgentDescriptor.GetHyperVServerDescriptor(nodeDescriptor.Credentials.UserName, nodeDescriptor.Credentials.PasswordDecrypted, null, clusterNode.Name, (uint)nodeDescriptor.HostUri.Port, nodeDescriptor.SshPort, true)));
            return nodesAgentDescriptors;
        }

        /// <summary>
        /// Chooses the pause configuration and the transfer schedule, then writes them with the
        /// auto-protect switch into the server's protection settings.
        /// </summary>
        private void ConfigureAutoProtectionSettings(IHyperVServerAgent hyperVServerAgent, IEnumerable<Guid> allVirtualMachineIds, IEnumerable<Guid> protectedVirtualMachineIds)
        {
            // The default is NoPause stamped with the current UTC time; a request value replaces
            // it whole.
            ProtectionPauseConfiguration pauseConfiguration = new ProtectionPauseConfiguration { PausedTimestamp = DateTime.Now.ToUniversalTime(), PauseType = ProtectionPauseType.NoPause };

            if (Request.AddHyperVServerRequest.AutoProtectionPauseConfiguration != null)
            {
                pauseConfiguration = Request.AddHyperVServerRequest.AutoProtectionPauseConfiguration;
            }

            // Schedule precedence: the request's auto-protection schedule, then the schedule of
            // the first protection group, then VersionLimitationManager.DefaultTransferSchedule.
            var transferScheduleConfiguration = Request.AddHyperVServerRequest.AutoProtectionScheduleConfiguration;
            if (transferScheduleConfiguration == null &&
                Request.AddHyperVServerRequest.AgentProtectionConfiguration != null &&
                Request.AddHyperVServerRequest.AgentProtectionConfiguration.ProtectionGroups.Any())
            {
                transferScheduleConfiguration = Request.AddHyperVServerRequest.AgentProtectionConfiguration.ProtectionGroups.FirstOrDefault().TransferScheduleConfiguration;
            }
            else if (transferScheduleConfiguration == null)
            {
                transferScheduleConfiguration = VersionLimitationManager.DefaultTransferSchedule;
            }

            hyperVServerAgent.HyperVProtectionSettings.Change(
                s =>
                {
                    s.AutoProtectedTransferScheduleConfiguration = transferScheduleConfiguration;
                    s.AutoProtectedPauseConfiguration = pauseConfiguration;
                    s.IsAutoProtectEnabled = Request.AddHyperVServerRequest.IsAutoProtectionEnabled;
                    // Adds the unselected VMs to the existing ignored list: for server VMs A, B
                    // and C with only A protected, B and C are added.
                    s.IgnoredVirtualMachines.AddRange(allVirtualMachineIds.Except(protectedVirtualMachineIds));
                }, true);
        }

        /// <summary>
        /// Matches each request's parsed id against either summary Id or VirtualMachineId, and
        /// rewrites the descriptor's Id and HostUri to the summary's Id and FullPath. Requests with
        /// no match are left unchanged.
        /// </summary>
        private static void UpdateVirtualMachineProtectionRequest(AddHyperVServerRequest request, HyperVServerSummary serverSummary)
        {
            foreach (var vmRequest in request.VirtualMachinesToProtect)
            {
                // Id of request doesn't match the id of HyperVVirtualMachineSummary
                // As we are able to protected with HostName we'll have other Ids
                var requestAgentId = Guid.Parse(HyperVVMLocation.GetMachineIdFromLocation(vmRequest.Descriptor.HostUri));

                var virtualMachineSummary = serverSummary.VirtualMachines.FirstOrDefault(x => x.Id == requestAgentId || x.VirtualMachineId == requestAgentId);
                if (virtualMachineSummary == null)
                {
                    continue;
                }

                vmRequest.Descriptor.Id = virtualMachineSummary.Id;
                vmRequest.Descriptor.HostUri = new Uri(virtualMachineSummary.FullPath);
            }
        }

        private IChildBackgroundJob CreateProtectSmbServerChildJob(AgentDescriptor smbServerDescriptor, AgentProtectionStorageConfiguration storageConfig)
        {
            // Only RepositoryId and EncryptionKeyId are copied into the new storage configuration,
            // and defaults are not filled in. DependedAgentIds holds the SMB server's own
            // descriptor id.
            var request = new AddAgentJobRequest
            {
                ParentBackgroundJob = this,
                AddAgentRequest = new AddAgentRequest
                {
                    Descriptor = smbServerDescriptor,
                    AgentProtectionConfiguration = new AgentProtectionConfiguration
                    {
                        StorageConfiguration = new AgentProtectionStorageConfiguration
                        {
                            RepositoryId = storageConfig.RepositoryId,
                            EncryptionKeyId = storageConfig.EncryptionKeyId
                        }
                    },
                    FillWithDefaultProtectionConfiguration = false        
                },
                DependedAgentIds = new AgentIdsCollection
                {
                    smbServerDescriptor.Id
                }
            };

            var childJob = (IChildBackgroundJob)BackgroundJobInstanceBuilder.CreateJob(request);

            AddChildJob(childJob);
            ++TotalWork;

            return childJob;
        }
        
        /// <summary>
        /// Returns null, adding no child and no TotalWork, when GetPushInstallMachines returns
        /// nothing for the host. Passing false means a running agent is never upgraded here.
        /// </summary>
        private IAgentPushInstallJob CreateDeployAgentOnSmbServerChildJob(AgentDescriptor smbServerDescriptor)
        {
            IAgentPushInstallJob deployJob = null;
            var machine = this.GetPushInstallMachines(new List<AgentDescriptor> { smbServerDescriptor }, false).FirstOrDefault();
            if (machine != null)
            {
                var request = new AgentPushInstallJobRequest
                {
                    ParentBackgroundJob = this,
                    TargetMachine = machine
                };

                deployJob = (IAgentPushInstallJob)BackgroundJobInstanceBuilder.CreateJob(request);
                AddChildJob(deployJob);
                ++TotalWork;
            }

            return deployJob;
        }
    }
}
