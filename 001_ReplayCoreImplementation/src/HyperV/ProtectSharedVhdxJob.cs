/*
 * Protects one shared virtual disk of a Hyper-V cluster as a child job. DoJob returns at once if
 * the cluster's summary metadata already marks the disk protected. Otherwise it collects the
 * disk's possible owner hosts. When the request forbids protecting related SMB servers, any
 * unprotected host makes the job throw; otherwise unprotected hosts are protected through the
 * parent job. It then builds a protection group from the requested or default schedule and
 * resolves the disk's volumes, taken from the request or from the owning VM's state metadata.
 * Finally it tags those volumes with the request's agent ids, merges them into the cluster's
 * protection configuration, and asks the cluster agent to protect them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading.Tasks;
using Alphaleonis.Win32.Filesystem;
using Replay.Common.Contracts.CollectionAlgorithms;
using Replay.Common.Contracts.CollectionDataContracts;
using Replay.Common.Contracts.Metadata;
using Replay.Common.Contracts.Metadata.Storage;
using Replay.Common.Contracts.Virtualization.HyperV.Protection;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.HyperV;
using Replay.Core.Contracts.HyperV.Agents;
using Replay.Core.Contracts.Limitation;
using Replay.Core.Contracts.Metadata.Cache;
using Replay.Core.Contracts.Transfer.TransferSchedule;
using Replay.Core.Contracts.Utilities;
using Replay.Core.Implementation.Agents;
using Replay.Core.Implementation.BackgroundJobs;
using Replay.Localization.Base.Contracts;

namespace Replay.Core.Implementation.HyperV
{
    [BackgroundJobStaticInfo(BackgroundJobType.ProtectSharedVhdx,
                             IsCancelable       = true,
                             JobProgressUnitName = "none")]
    public class ProtectSharedVhdxJob : ChildBackgroundJob
    {
        public ProtectSharedVhdxJob(ProtectSharedVhdxJobRequest request) : base(request)
        {
        }

        public ProtectSharedVhdxJobRequest Request
        {
            // The cast holds because the only constructor accepts a ProtectSharedVhdxJobRequest.
            get { return (ProtectSharedVhdxJobRequest)base.Request; }
        }

        [ExternalDependency]
        public IAgentsProvider AgentsProvider { get; set; }

        [ExternalDependency]
        public IHyperVProtectionHelper HyperVProtectionHelper { get; set; }

        [ExternalDependency]
        public IVersionLimitationManager VersionLimitationManager { get; set; }

        [ExternalDependency]
        public IMetadataCacheService MetadataCacheService { get; set; }

        protected override Action JobActionInternal
        {
            get { return DoJob; }
        }

        protected override void InitializeJobInternal()
        {
            // Only the file name of the disk path is shown in the summary.
            Summary = SafeFormatter.Format(HyperVLocalization.Culture, HyperVLocalization.ProtectingSharedVhdx, Path.GetFileName(Request.VirtualDiskPath));
            Phase = SafeFormatter.Format(HyperVLocalization.Culture, HyperVLocalization.PendingPhase);
        }

        [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling", Justification = "It is OK.")]
        private void DoJob()
        {
            Phase = SafeFormatter.Format(HyperVLocalization.Culture, HyperVLocalization.ProtectingPhase);

            // ServerId must name an agent in the cluster agent collection.
            IHyperVClusterAgent clusterAgent = AgentsProvider.HyperVClusterAgents[Request.ServerId];

            // The disk counts as protected only when an entry with the same disk id has
            // IsProtected set; any other entry for that id is ignored.
            if (CheckIfSharedDiskProtected(clusterAgent))
            {
                return;
            }
            // Owner hosts are gathered from every matching disk entry. Duplicates are removed,
            // and hosts that are already protected are skipped later.
            var possibleOwners = new StringCollection(clusterAgent.GetCachedMetadata(true).HyperVServerMetadata.SharedVirtualDisks.Where(disk => disk.VirtualDiskId == Request.VirtualDiskId).SelectMany(disk => disk.PossibleOwnerHosts).Distinct(StringComparer.OrdinalIgnoreCase).ToList());

            // When not allowed to protect SMB servers, all unprotected owners are collected and
            // reported together; for example, unprotected hosts "smb1" and "smb2" give "smb1,
            // smb2" in the message. The exception leaves DoJob uncaught.
            if (!Request.ProtectRelatedSmbServers)
            {
                var smbsForProtection = new List<string>();
                foreach (string ownerHost in possibleOwners)
                {
                    if (AgentsProvider.ProtectedAgents.FindByHostName(ownerHost, null) == null)
                    {
                        smbsForProtection.Add(ownerHost);
                    }
                }

                if (smbsForProtection.Any())
                {
                    throw new InvalidOperationException(
                        string.Format(System.Globalization.CultureInfo.InvariantCulture,
                                      AgentsLocalization.RelatedSmbServerNotProtected,
                                      string.Join(", ", smbsForProtection)));
                }
            }

            // Each SMB child job receives the storage configuration from the cluster's current
            // protection settings.
            ProtectSmbServerIfNeeded(clusterAgent.Descriptor, possibleOwners, clusterAgent.Configuration.OfProtection.Get().StorageConfiguration);

            AgentProtectionGroupConfiguration protectionGroup = CreateProtectionGroup();

            // The requested agents' metadata cache is refreshed before the volumes are resolved
            // and protected.
            MetadataCacheService.ForceAgentsMetadataCacheUpdate(Request.AgentIds);

            // Volumes given in the request are used as they are. Only a null or empty list
            // triggers the lookup, and its result is written back so the protect call below uses
            // the same list.
            if (Request.VolumesOnSharedDisk == null || !Request.VolumesOnSharedDisk.Any())
            {
                Request.VolumesOnSharedDisk = GetVolumesOnSharedVirtualDisk(clusterAgent);
            }

            List<AgentVolume> agentVolumes = Request.VolumesOnSharedDisk.Select(volume => new AgentVolume(volume)).ToList();

            foreach (AgentVolume agentVolume in agentVolumes)
            {
                // Every volume gets its own new collection holding all requested agent ids as
                // shared-disk owners.
                agentVolume.SharedVhdxOwners = new GuidCollection(Request.AgentIds.ToList());
            }

            protectionGroup.VolumeNames.AddRange(agentVolumes);

            clusterAgent.Configuration.OfProtection.Change(
                s =>
                {
                    // Groups are matched by equal transfer schedule. On a match, the new volumes
                    // are appended to the existing group and the freshly built group is discarded;
                    // otherwise the new group is added.
                    AgentProtectionGroupConfiguration existingProtectionGroup = s.ProtectionGroups.FirstOrDefault(pg => pg.TransferScheduleConfiguration.Equals(protectionGroup.TransferScheduleConfiguration));
                    
                    if (existingProtectionGroup != null)
                    {
                        existingProtectionGroup.VolumeNames.AddRange(protectionGroup.VolumeNames);
                    }
                    else
                    {
                        s.ProtectionGroups.Add(protectionGroup);
                    }
                }, true);

            // Protection is requested with the plain volume names from the request, not the
            // AgentVolume objects stored in the configuration.
            clusterAgent.ProtectVirtualMachineVolumes(new VolumeNameCollection(Request.VolumesOnSharedDisk), Request.AgentIds);
        }

        /// <summary>
        /// Same flow as in the VM job: tasks run only for hosts without a protected agent, and
        /// Task.WaitAll blocks until every SMB child job ends.
        /// </summary>
        private void ProtectSmbServerIfNeeded(AgentDescriptor agentDescriptor, StringCollection smbServers, AgentProtectionStorageConfiguration storageConfig)
        {
            var tasks = new List<Task>();
            foreach (string ownerHost in smbServers)
            {
                if (AgentsProvider.ProtectedAgents.FindByHostName(ownerHost, null) != null)
                {
                    continue;
                }

                tasks.Add(Task.Factory.StartNew(() => ((ISmbServerProtector)ParentJob).RunProtectSmbServerChildJob(agentDescriptor, ownerHost, storageConfig)));
            }

            Task.WaitAll(tasks.ToArray());
        }

        private AgentProtectionGroupConfiguration CreateProtectionGroup()
        {
            TransferScheduleConfiguration transferScheduleConfiguration;
            // Only the first protection group's schedule in the request is used; any further
            // groups are ignored. Without a request configuration or groups, the default schedule
            // is used.
            if (Request.AgentProtectionConfiguration != null && Request.AgentProtectionConfiguration.ProtectionGroups.Any())
            {
                transferScheduleConfiguration = Request.AgentProtectionConfiguration.ProtectionGroups.FirstOrDefault().TransferScheduleConfiguration;
            }
            else
            {
                transferScheduleConfiguration = VersionLimitationManager.DefaultTransferSchedule;
            }

            var protectionGroup = new AgentProtectionGroupConfiguration
                {
                    TransferScheduleConfiguration = transferScheduleConfiguration
                };
            return protectionGroup;
        }

        private bool CheckIfSharedDiskProtected(IHyperVClusterAgent clusterAgent)
        {
            // The cached summary is used if present; otherwise it is fetched with the job's
            // cancellation token.
            AgentSummaryMetadata metadata = clusterAgent.GetCachedSummaryMetadata() ?? clusterAgent.GetSummaryMetadata(CancellationToken);
            bool result = metadata.HyperVServerMetadata.SharedVirtualDisks.Any(vd => vd.IsProtected && vd.VirtualDiskId == Request.VirtualDiskId);
            return result;
        }

        private VolumeNameCollection GetVolumesOnSharedVirtualDisk(IHyperVClusterAgent clusterAgent)
        {
            // The owning VM is chosen from the requested agent ids, and its agent client supplies
            // the VM state metadata.
            var ownerVirtualMachine = clusterAgent.GetSharedVhdxVirtualMachineSummary(Request.AgentIds);
            var vmAgent = HyperVProtectionHelper.GetHyperVVirtualMachineAgentClient(ownerVirtualMachine, clusterAgent.Descriptor);
            var vmMetadata = vmAgent.GetVirtualMachineStateMetadata(CancellationToken);
            // Every volume in the VM's storage metadata must be a HyperVDeviceAsVolume, because
            // each one is cast before its disk id is compared with the request's.
            IEnumerable<VolumeName> volumeNames = vmMetadata.StorageMetadata.Volumes.Where(v => ((HyperVDeviceAsVolume)v).VirtualDiskId == Request.VirtualDiskId).Select(v => v.Name);
            return new VolumeNameCollection(volumeNames);
        }
    }
}
