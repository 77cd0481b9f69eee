/*
 * Models a virtual machine protected through an ESX host as a protected agent that is tied to a
 * parent ESX server agent by id. The parent id is loaded from protection settings in Initialize
 * and changed through the EsxServerAgent setter, which writes it to settings and the agent info
 * cache; the parent itself is looked up from the agents provider on every read. Each metadata
 * fetch may start a background auto-protection task, at most one at a time per instance, which
 * schedules volumes not yet seen in protection groups or in the recorded known volumes. Deletion
 * first adds the VM id to the parent server's ignored list.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net;
using System.Security.Authentication;
using System.ServiceModel;
using System.Threading;
using System.Threading.Tasks;
using Replay.Common.Contracts.Metadata;
using Replay.Common.Contracts.Metadata.Storage;
using Replay.Common.Contracts.Pairing;
using Replay.Common.Implementation.Utilities.CollectionAlgorithms;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.VSphere;
using Replay.Core.Contracts.VSphere.DiskVolumes;
using Replay.Core.Implementation.Agents;
using Replay.Localization.Base.Contracts;
using Replay.Logging;

namespace Replay.Core.Implementation.VSphere
{
    /// <exclude />
    public class EsxVirtualMachineAgent : ProtectedAgent, IEsxVirtualMachineAgent
    {
        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

        /// <summary>
        /// Lock object used only to serialize the check-and-start of _autoprotectionTask.
        /// </summary>
        private readonly object _autoprotectionTaskGate = new object();
        /// <summary>
        /// Latest auto-protection task; null before the first start, and replaced only when null or
        /// completed.
        /// </summary>
        private Task _autoprotectionTask;

        /// <summary>
        /// Id of the parent ESX server agent; Guid.Empty when no parent is set.
        /// </summary>
        private Guid _parentAgentId;

        public EsxVirtualMachineAgent(Guid agentId, IAgentClient agentClient, MachineFlags machineFlags)
            : base(agentId, agentClient, machineFlags)
        {
            // Status starts as Updating; ReloadAgentClientHost and Repair are the methods here
            // that move it to Online or Offline.
            SetAgentStatus(AgentStatus.Updating);
        }

        /// <exclude />
        public override AgentType AgentType
        {
            get { return AgentType.EsxVirtualMachine; }
        }

        /// <exclude />
        public override MachineFlags MachineFlags
        {
            // Adds the EsxTransferLog flag to whatever flags the base reports.
            get { return base.MachineFlags | MachineFlags.EsxTransferLog; }
        }

        /// <exclude />
        public override Guid ParentAgentId
        {
            get { return _parentAgentId; }
        }

        /// <exclude />
        public string VirtualMachineId
        {
            get
            {
                var settings = Configuration.EsxVirtualMachineProtectionSettings.Get();

                // Null when no ESX virtual machine protection settings are stored.
                return settings == null ? null : settings.VirtualMachineId;
            }
        }

        /// <exclude />
        public IEsxServerAgent EsxServerAgent
        {
            set
            {
                // Assigning null clears the link by storing Guid.Empty.
                _parentAgentId = value == null ? Guid.Empty : value.Id;

                Configuration.ProtectionSettings.Change(
                    setting => setting.ParentAgentId = _parentAgentId);

                // The predicate passed with the cache update compares the cached parent id with
                // the new one, so entries that already match can be told apart.
                Action<AgentInfo> changeSettingsAction = agentInfo => agentInfo.ParentAgentId = _parentAgentId;
                Predicate<AgentInfo> cacheUpdateCondition = agentInfo => agentInfo.ParentAgentId != _parentAgentId;

                AgentCacheService.UpdateAgentInfoCache(Id, changeSettingsAction, cacheUpdateCondition);
            }
            // Resolved on each read, so a parent that is no longer registered yields the default
            // value instead of a stale reference.
            get { return AgentsProvider.EsxServerAgents.GetValueOrDefault(_parentAgentId); }
        }

        /// <exclude />
        public string Ip
        {
            get
            {
                // Cached metadata wins, so its fully qualified name is returned even while the
                // agent is offline.
                var metadata = GetCachedMetadata(false);
                if (metadata != null)
                {
                    return metadata.FullyQualifiedDomainName;
                }

                // Without cached metadata the client is queried only while the agent is Online;
                // otherwise the result is null.
                if (Status != AgentStatus.Online)
                {
                    return null;
                }

                var esxVirtualMachineAgentClient = GetAgentClient() as IEsxVirtualMachineAgentClient;

                return esxVirtualMachineAgentClient.Ip;
            }
        }

        /// <exclude />
        public bool IsLogTruncationSupported
        {
            get
            {
                var agentClient = GetAgentClient() as IEsxVirtualMachineAgentClient;
                return agentClient.IsLogTruncationSupported;
            }
        }

        /// <exclude />
        public override void Initialize()
        {
            base.Initialize();

            var settings = Configuration.ProtectionSettings.Get();
            if (settings != null)
            {
                // Restores the parent link persisted by the EsxServerAgent setter; with no
                // settings, _parentAgentId stays Guid.Empty.
                _parentAgentId = settings.ParentAgentId;
            }
        }

        /// <exclude />
        public override void ReloadAgentClientHost(IAgentClientFactory agentClientFactory)
        {
            // The client is rebuilt from the current Descriptor, then probed through IsReachable
            // to choose Online or Offline.
            SetAgentClient(agentClientFactory.Create(Descriptor));
            var agentStatus = IsReachable() ? AgentStatus.Online : AgentStatus.Offline;
            SetAgentStatus(agentStatus);
        }

        /// <exclude />
        public override void Repair(AgentDescriptor agentDescriptor)
        {
            try
            {
                // The new client comes from the supplied descriptor and is installed before
                // pairing, so later calls use it even if pairing fails.
                var agentClient = AgentClientFactory.Create(agentDescriptor);
                SetAgentClient(agentClient);

                var agentPairingSettings = new AgentPairingSettings
                {
                    AgentId = Id,
                    CoreName = Environment.MachineName,
                    CoreId = MetadataCacheService.GetCoreMetadata().CoreId
                };
                // Credentials from the descriptor are persisted only after Pair returns, and the
                // status becomes Online at the same point.
                AgentClientSend(() =>
                {
                    agentClient.Pair(agentPairingSettings, CancellationToken.None);
                    Configuration.ProtectionSettings.Change(settings =>
                    {
                        settings.Credentials = agentDescriptor.Credentials;
                        settings.MetadataCredentials.DefaultCredentials = agentDescriptor.MetadataCredentials.DefaultCredentials;
                    });
                    this.SetAgentStatus(AgentStatus.Online);

                    return Status;
                });
            }
            catch (Exception e)
            {
                // Any failure, pairing included, is wrapped with a localized message that names
                // the host URI of the current Descriptor, not the supplied one.
                throw new InvalidOperationException(
                    SafeFormatter.Format(AgentsLocalization.Culture, AgentsLocalization.AgentPairingError,
                        Descriptor.HostUri), e);
            }
        }

        /// <exclude />
        public override bool IsReachable()
        {
            var agentClient = (EsxVirtualMachineAgentClient) GetAgentClient();

            try
            {
                agentClient.VerifyConnect(CancellationToken.None);
            }
            catch (Exception exception)
            {
                // Only offline and web errors count as unreachable; every other exception
                // propagates to the caller.
                if (exception is AgentIsOfflineException || exception is WebException)
                {
                    return false;
                }

                throw;
            }

            return true;
        }

        public override AgentMetadata GetMetadata(CancellationToken cancellationToken)
        {
            _logger.Debug("Getting ESX Virtual Machine metadata for {0}", DisplayName);

            // Auto-protection starts only after the base fetch succeeds and cancellation was not
            // requested; it runs in the background, so the metadata is returned without waiting
            // for it.
            var metadata = base.GetMetadata(cancellationToken);

            cancellationToken.ThrowIfCancellationRequested();

            StartAutoProtectVolumes();

            return metadata;
        }

        /// <exclude />
        void IEsxVirtualMachineAgent.Delete(bool cleanupAgent, bool notifyCores)
        {
            // Forwards both flags positionally to the Delete override below.
            Delete(cleanupAgent, notifyCores);
        }

        public override void Delete(bool deleteRecoveryPoints, bool keepTrackingChanges = false)
        {
            // Settings are saved only when TryAddIgnoredVirtualMachine reports a change, which
            // avoids rewriting them when the VM is already ignored.
            if (EsxServerAgent != null)
            {
                var settings = EsxServerAgent.Configuration.EsxServerProtectionSettings.Get();
                if (settings != null && settings.TryAddIgnoredVirtualMachine(VirtualMachineId))
                {
                    EsxServerAgent.Configuration.EsxServerProtectionSettings.Set(settings);
                }
            }

            base.Delete(deleteRecoveryPoints, keepTrackingChanges);
        }

        /// <exclude />
        public override AgentDetailsInfo GetDetails()
        {
            var agentDetailsInfo = base.GetDetails();

            // The extra volume checks query the agent client, so they run only while the agent is
            // Online.
            if (this.Status == AgentStatus.Online)
            {
                agentDetailsInfo.VolumesWithInvalidUsedCapacity = GetVolumesWithInvalidUsedCapacity();
                agentDetailsInfo.VolumesResidingOnNfs = GetVolumesResidingOnNfs();
            }

            return agentDetailsInfo;
        }

        /// <exclude />
        public VolumeNameCollection GetVolumesWithInvalidUsedCapacity()
        {
            var agentClient = GetAgentClient() as IEsxVirtualMachineAgentClient;
            var volumeNames = new VolumeNameCollection();

            EsxVolumeMetadataCollection esxVolumeMetadataCollection;
            try
            {
                esxVolumeMetadataCollection = agentClient.GetCachedVolumesMetadata();
            }
            catch (AuthenticationException e)
            {
                _logger.DebugException(e, "Unable to get cached volumes metadata");
                // An authentication failure yields null rather than an empty collection, and
                // GetDetails stores that null as is.
                return null;
            }

            foreach (var esxVolumeMetadata in esxVolumeMetadataCollection)
            {
                var volumeName = new VolumeName(esxVolumeMetadata.Name, esxVolumeMetadata.DisplayName);
                // Example: with volumes A and B where only B has invalid used capacity, the result
                // holds only B.
                if (!esxVolumeMetadata.UsedCapacity.IsUsedCapacityValid)
                {
                    volumeNames.Add(volumeName);
                }
            }

            return volumeNames;
        }

        /// <exclude />
        public VolumeNameCollection GetVolumesResidingOnNfs()
        {
            var agentClient = GetAgentClient() as IEsxVirtualMachineAgentClient;
            return agentClient.GetVolumesResidingOnNfs();
        }

        /// <exclude />
        protected override void VerifyAgentId(Guid agentId)
        {
            // Guid.Empty is accepted for any agent; only a different, non-empty id is rejected as
            // an offline agent.
            if (agentId != Guid.Empty && agentId != Id)
            {
                throw new AgentIsOfflineException(AgentsLocalization.AgentIdsIsNotEqual);
            }
        }

        /// <exclude />
        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
        }

        /// <summary>
        /// Starts only when auto-protection is on (missing VM settings count as off), protection is
        /// not paused, a parent server exists and the parent has at least one auto-protected
        /// object.
        /// </summary>
        private void StartAutoProtectVolumes()
        {
            // Run auto-protection if it is turned on and protection is not in pause mode
            if (!(Configuration.EsxVirtualMachineProtectionSettings.Get()?.IsAutoProtected ?? false) ||
                Configuration.OfProtection.Get().IsPaused ||
                EsxServerAgent == null ||
                EsxServerAgent.Configuration.EsxServerProtectionSettings.Get().AutoProtectedObjects.IsNullOrEmpty())
            {
                // Do nothing
            }
            else
            {
                // Double-checked start: the outer test skips the lock when a task is clearly
                // running, and the inner test under the lock stops two callers from both starting
                // a task.
                if (_autoprotectionTask == null || _autoprotectionTask.IsCompleted)
                {
                    lock (_autoprotectionTaskGate)
                    {
                        if (_autoprotectionTask == null || _autoprotectionTask.IsCompleted)
                        {
                            _autoprotectionTask = Task.Factory.StartNew(AutoProtectVolumes).IgnoreExceptions();
                            return;
                        }
                    }
                }
                // Reached whenever a running task is found, by either the outer or the inner
                // check.
                _logger.Trace("Unable to start auto-protection for the agent '{0}' because another auto-protection task is already running", DisplayName);
            }
        }

        private void AutoProtectVolumes()
        {
            _logger.Debug("Start volumes auto-protection for the agent '{0}'", DisplayName);

            // Waits for any pending metadata update for this agent, so the cached metadata read
            // next reflects it.
            MetadataCacheService.WaitForAgentMetadataUpdateTask(Id);

            var metadata = GetCachedMetadata(true);
            if (metadata == null)
            {
                return;
            }

            var transferScheduleConfiguration =
                EsxServerAgent.Configuration.EsxServerProtectionSettings.Get().AutoProtectedTransferScheduleConfiguration;

            // Known volumes are those in any protection group plus those recorded in
            // KnownVolumeNames, all compared by GUID name.
            var configuredVolumes = Configuration.OfProtection.Get().ProtectionGroups
                .SelectMany(pg => pg.VolumeNames.Select(vn => vn.GuidName)).ToArray();

            var knownVolumes = Configuration.EsxVirtualMachineProtectionSettings.Get().KnownVolumeNames
                .Select(v => v.GuidName)
                .Union(configuredVolumes)
                .ToArray();

            var volumes = metadata.Disks.SelectMany(d => d.VolumeNames.Select(vn => vn.GuidName));
            // Example: disks hold A, B and C, the protection groups hold A and the recorded list
            // holds B, so only C is new.
            var newVolumes = volumes.Where(v => !knownVolumes.Contains(v)).ToArray();
            if (newVolumes.Length == 0)
            {
                _logger.Debug("New volumes was not found '{0}'", DisplayName);
                return;
            }

            var guidNameCollection = new GuidNameCollection(
                    newVolumes.Select(v => new VolumeGuidName {GuidName = v}));

            // New volumes get the parent server's auto-protected transfer schedule.
            Configuration.OfProtection.SetOrUpdateSchedule(guidNameCollection, transferScheduleConfiguration, false);
            // Every current disk volume is then merged into KnownVolumeNames, so a volume later
            // taken out of its protection group is not added again on the next run.
            Configuration.EsxVirtualMachineProtectionSettings.Change(settings =>
                settings.KnownVolumeNames = new VolumeNameCollection(
                    metadata.Disks.SelectMany(d => d.VolumeNames)
                        .Union(settings.KnownVolumeNames)));
        }
    }
}
