/*
 * Removes one shared virtual disk from the protection configuration of a Hyper-V cluster, as a
 * single child step of a larger removal. The job framework calls InitializeJobInternal first to
 * set the display text and later runs DoJob through JobActionInternal. DoJob resolves the cluster
 * agent from the request's first agent ID and passes it the disk path and the KeepTrackingChanges
 * flag. Progress is not reported; the parent job counts this job only by its completion status.
 */
using System;
using System.Linq;
using Alphaleonis.Win32.Filesystem;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.HyperV;
using Replay.Core.Contracts.HyperV.Agents;
using Replay.Core.Contracts.Metadata.Cache;
using Replay.Core.Contracts.Utilities;
using Replay.Core.Implementation.BackgroundJobs;
using Replay.Core.Implementation.HyperV.MetadataCaching;
using Replay.Localization.Base.Contracts;

namespace Replay.Core.Implementation.HyperV
{
    [BackgroundJobStaticInfo(BackgroundJobType.RemoveSharedVhdx, IsCancelable = true, JobProgressUnitName = "none")]
    public class RemoveSharedVhdxJob : ChildBackgroundJob
    {
        public RemoveSharedVhdxJob(RemoveSharedVhdxJobRequest request)
            : base(request)
        {
        }

        /// <summary>
        /// Typed job request.
        /// </summary>
        public new RemoveSharedVhdxJobRequest Request
        {
            get
            {
                return (RemoveSharedVhdxJobRequest)base.Request;
            }
        }

        /// <summary>
        /// Gets or sets the Agents provider.
        /// </summary>
        [ExternalDependency]
        public IAgentsProvider AgentsProvider { get; set; }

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
            // The summary shows only the disk's file name, taken from the full path in the
            // request, so a path like C:\Storage\Data.vhdx reads as Data.vhdx.
            this.Summary = SafeFormatter.Format(
                HyperVLocalization.Culture,
                HyperVLocalization.RemovingSharedVHDX,
                Path.GetFileName(this.Request.VirtualDiskPath));

            this.Phase = SafeFormatter.Format(
                HyperVLocalization.Culture,
                HyperVLocalization.PendingPhase);
        }

        /// <summary>
        /// Do job.
        /// </summary>
        private void DoJob()
        {
            IHyperVClusterAgent hyperVClusterAgent;

            // Only the first agent ID is used, and it must belong to a cluster agent; an empty
            // AgentIds list makes First throw InvalidOperationException before the lookup.
            if (!this.AgentsProvider.HyperVClusterAgents.TryGetValue(this.Request.AgentIds.First(), out hyperVClusterAgent))
            {
                // Failing the job here means the disk is never removed and the parent sees this
                // child end without completing.
                throw new AgentNotFoundException();
            }

            // The disk path and KeepTrackingChanges come unchanged from the request that the
            // parent job built for this disk.
            hyperVClusterAgent.RemoveSharedDiskFromProtectionConfiguration(this.Request.VirtualDiskPath, this.Request.KeepTrackingChanges);
        }
    }
}
