/*
 * Removes a set of shared virtual disks from a Hyper-V cluster's protection configuration by
 * running one child job per disk and then refreshing cached metadata. InitializeJobInternal sets
 * TotalWork to the number of disks. DoJob creates every child first, then starts and waits on them
 * one at a time while OnChildJobChanged keeps Progress equal to the count of completed children.
 * After all children finish, and only if the cluster agent is found, it clears cached metadata for
 * owning VMs that are no longer protected and forces a metadata cache refresh for the cluster
 * agent. Cancellation between children stops the run and skips the metadata step.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.HyperV;
using Replay.Core.Contracts.HyperV.Agents;
using Replay.Core.Contracts.Metadata.Cache;
using Replay.Core.Contracts.Utilities;
using Replay.Core.Implementation.BackgroundJobs;
using Replay.Core.Implementation.HyperV.MetadataCaching;
using Replay.Localization.Base.Contracts;
using Replay.Reporting.Contracts;

namespace Replay.Core.Implementation.HyperV
{
    [BackgroundJobStaticInfo(
        BackgroundJobType.RemoveSharedVirtualDisks,
        IsCancelable = true,
        JobProgressUnitName = "machines")]
    public class RemoveSharedVirtualDisksJob : ParentBackgroundJob
    {
        public RemoveSharedVirtualDisksJob(RemoveSharedVirtualDisksJobRequest request)
            : base(request)
        {
        }

        /// <summary>
        /// Typed job request.
        /// </summary>
        public new RemoveSharedVirtualDisksJobRequest Request
        {
            get
            {
                return (RemoveSharedVirtualDisksJobRequest)base.Request;
            }
        }

        /// <summary>
        /// Gets or sets the Agents provider.
        /// </summary>
        [ExternalDependency]
        public IAgentsProvider AgentsProvider { get; set; }

        /// <summary>
        /// Gets or sets the background job instance builder.
        /// </summary>
        [ExternalDependency]
        public IBackgroundJobInstanceBuilder BackgroundJobInstanceBuilder { get; set; }

        /// <summary>
        /// Gets or sets the hyper v metadata caching service.
        /// </summary>
        [ExternalDependency]
        public IHyperVMetadataCachingService HyperVMetadataCachingService { get; set; }

        /// <summary>
        /// Gets or sets the metadata cache service.
        /// </summary>
        [ExternalDependency]
        public IMetadataCacheService MetadataCacheService { get; set; }

        /// <summary>
        /// Gets the job action.
        /// </summary>
        protected override Action JobActionInternal
        {
            get
            {
                return this.DoJob;
            }
        }

        /// <summary>
        /// Initializes the job.
        /// </summary>
        protected override void InitializeJobInternal()
        {
            this.Summary = SafeFormatter.Format(
                HyperVLocalization.Culture,
                HyperVLocalization.RemovingSharedVirtualDisks,
                this.Request.SharedVirtualDisks.Count);
            // One unit of work per disk, so Progress and TotalWork are both counted in disks;
            // three disks give TotalWork 3.
            this.TotalWork = (ulong)this.Request.SharedVirtualDisks.Count;
            this.Phase = SafeFormatter.Format(
                HyperVLocalization.Culture,
                HyperVLocalization.RemovingSharedVirtualDisks,
                this.Request.SharedVirtualDisks.Count);
        }

        /// <summary>
        /// Executes when event 'Job changed' is raised.
        /// </summary>
        /// <param name="sender">The event sender object.</param>
        /// <param name="args">The event arguments.</param>
        protected override void OnChildJobChanged(object sender, BackgroundJobEventArgs args)
        {
            // The child list is copied first so the count runs over a fixed snapshot while other
            // children may be changing.
            var childJobs = this.ChildJobs.ToArray();

            // Progress is recounted from scratch on every change instead of incremented, so
            // repeated events for the same child cannot push it past the real number of finished
            // children.
            this.Progress = (ulong)childJobs.Count(job => job.Status.IsCompleted());
        }

        /// <summary>
        /// Do job.
        /// </summary>
        private void DoJob()
        {
            // Every child is created before any starts, so the whole list exists in ChildJobs
            // while they run one after another.
            this.CreateRemoveSharedVhdxChildJobs();
            this.RunRemoveSharedVhdxChildJobs();

            IHyperVClusterAgent hyperVClusterAgent;

            // If the first agent ID is not a cluster agent, the removals still stand but no
            // metadata is cleared or refreshed and the job ends without an error.
            if (this.AgentsProvider.HyperVClusterAgents.TryGetValue(this.Request.AgentIds.First(), out hyperVClusterAgent))
            {
                this.Phase = SafeFormatter.Format(
                    HyperVLocalization.Culture,
                    HyperVLocalization.UpdatingMetadataPhase,
                    this.Request.SharedVirtualDisks.Count);

                // This runs only after every child has been waited on, so the protection
                // configuration it reads comes after all the removals.
                var sharedDiskOwnersToClearMetadata = this.GetSharedDiskOwnersToClearMetadata(hyperVClusterAgent);
                this.ClearHyperVVirtualMachinesCachedMetadata(sharedDiskOwnersToClearMetadata);
                // Cached metadata for the whole cluster agent is then rebuilt, after the per-VM
                // entries have been cleared.
                this.MetadataCacheService.ForceAgentMetadataCacheUpdate(hyperVClusterAgent.Id, false);
            }
        }

        /// <summary>
        /// Creates 'Remove shared VHDX'' child jobs.
        /// </summary>
        private void CreateRemoveSharedVhdxChildJobs()
        {
            foreach (var sharedVhdx in this.Request.SharedVirtualDisks)
            {
                // Each child gets the parent's agent list and KeepTrackingChanges setting together
                // with one disk's path and owning VM IDs.
                var removeSharedVhdxJobRequest = new RemoveSharedVhdxJobRequest
                {
                    ParentBackgroundJob = this,
                    AgentIds = this.Request.AgentIds,
                    VirtualDiskPath = sharedVhdx.VirtualDiskPath,
                    VirtualMachineIds = sharedVhdx.VirtualMachineIds,
                    KeepTrackingChanges = this.Request.KeepTrackingChanges
                };

                var childBackgroundJob = (IChildBackgroundJob)this.BackgroundJobInstanceBuilder.CreateJob(removeSharedVhdxJobRequest);
                this.AddChildJob(childBackgroundJob);
            }
        }

        /// <summary>
        /// Runs 'Remove shared VHDX'' child jobs.
        /// </summary>
        private void RunRemoveSharedVhdxChildJobs()
        {
            foreach (var job in this.ChildJobs.Where(job => job is RemoveSharedVhdxJob))
            {
                try
                {
                    // Checked before each start, so a cancel stops the next child from starting;
                    // the child already running is interrupted only through the token passed to
                    // Wait.
                    this.CancellationToken.ThrowIfCancellationRequested();

                    job.StartJob();
                    job.Wait(this.CancellationToken);
                }
                catch (OperationCanceledException)
                {
                    this.Logger.Warn("Remove shared virtual disks from protection job has been cancelled. Removed from protection shared virtual disk(s): {0} of {1}", this.Progress, this.TotalWork);
                    // Shrinking TotalWork to the current Progress makes the cancelled job report
                    // as fully done over the disks actually removed; with 2 of 5 finished, both
                    // become 2.
                    this.TotalWork = this.Progress;
                    throw;
                }
            }
        }

        /// <summary>
        /// Gets shared disk owners to clear metadata.
        /// </summary>
        private IEnumerable<Guid> GetSharedDiskOwnersToClearMetadata(IHyperVClusterAgent hyperVClusterAgent)
        {
            // The configuration is fetched once here, but the flattened owner list is lazy and is
            // enumerated again for each Contains check below.
            var protectedSharedDisksOwners =
                hyperVClusterAgent.Configuration.OfProtection.Get().ProtectionGroups
                    .SelectMany(pg => pg.VolumeNames)
                    .SelectMany(v => v.SharedVhdxOwners);

            // A VM is kept only if it no longer owns any protected shared disk and has no agent of
            // its own. For example, if disk A has owners 1 and 2, disk B has owner 2, and VM 1
            // still owns a protected disk, the result is 2, 2. The query is lazy and runs when the
            // caller enumerates it.
            var sharedDiskOwnersToClearMetadata = this.Request.SharedVirtualDisks
                .SelectMany(disk => disk.VirtualMachineIds)
                .Where(vmId => !protectedSharedDisksOwners.Contains(vmId) &&
                !this.AgentsProvider.HyperVVirtualMachineAgents.ContainsKey(vmId));

            return sharedDiskOwnersToClearMetadata;
        }

        /// <summary>
        /// Clears HyperV virtual machines cached metadata.
        /// </summary>
        private void ClearHyperVVirtualMachinesCachedMetadata(IEnumerable<Guid> virtualMachineIds)
        {
            // A VM that owned several of the removed disks appears once per disk, so its metadata
            // is cleared that many times.
            foreach (var vmId in virtualMachineIds)
            {
                this.HyperVMetadataCachingService.ClearMetadata(vmId);
            }
        }
    }
}
