/*
 * Keeps an agent's protection settings: which volumes are protected under which transfer schedule,
 * the storage repository and encryption key, and the paused or resumed state. Callers change
 * settings through the public methods, each of which reads the stored configuration, changes it
 * and saves it through Write. Write compares the stored state with the new one, saves it, raises a
 * configuration-set event and the matching .NET events, and clears the owner's agent info cache.
 * PopulateMissingDriverIds and ReconnectVolumes only repair stored volume data, so they save
 * through the single-argument WriteToRegistry and raise no events. Read adds runtime-only values
 * to every group: a default schedule when none is stored, the last and next snapshot times, and
 * the current interval.
 */
using Replay.Common.WhiteLabeling.Contracts;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.Agents.Configuration;
using Replay.Core.Contracts.Encryption;
using Replay.Core.Contracts.HyperV.Agents;
using Replay.Core.Contracts.Transfer.TransferSchedule;
using Replay.Core.Contracts.VSphere;
using Replay.Core.Implementation.Transfer.Scheduling;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Threading;
using Replay.Common.Contracts.CollectionAlgorithms;
using Replay.Common.Contracts.Metadata;
using Replay.Common.Contracts.Metadata.Storage;
using Replay.Core.Contracts.Events;
using Replay.Core.Contracts.Events.EventDefinitions.Protection.Machines;
using Replay.Logging;
using Replay.ServiceHost.Implementation.Configuration;
using Replay.Core.Contracts.Transfer;
using Replay.Localization.Base.Contracts;
using Replay.Common.Contracts.Virtualization.HyperV.Protection;
using Replay.Common.Contracts.CollectionDataContracts;

namespace Replay.Core.Implementation.Agents.Configuration
{
    [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling", Justification = "ok")]
    public class AgentProtectionConfigurator : AgentConfigurator<AgentProtectionConfiguration>, IAgentProtectionConfigurator
    {
        /// <summary>
        /// Setting name under which the whole configuration is stored; WriteToRegistry passes it to
        /// WriteSingleSetting.
        /// </summary>
        public const string ConfigName = "AgentProtectionConfiguration";
        public const string LoggedName = "protection configuration";

        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

        private readonly IEventGenerator _eventGenerator;
        private readonly IAgentsSnapshotsAgendaProvider _agentsSnapshotsAgendaProvider;
        private readonly IEncryptionKeyService _encryptionKeyService;
        private readonly IAgentsProvider _agentsProvider;

        public AgentProtectionConfigurator(IAgent owner, IEventGenerator eventGenerator, IEncryptionKeyService encryptionKeyService, ServiceHost.Contracts.Configuration.IConfigurationService agentConfigurationService, IAgentsSnapshotsAgendaProvider agentsSnapshotsAgendaProvider, IAgentsProvider agentsProvider)
            : base(owner, agentConfigurationService)
        {
            _eventGenerator = eventGenerator;
            _encryptionKeyService = encryptionKeyService;
            _agentsSnapshotsAgendaProvider = agentsSnapshotsAgendaProvider;
            _agentsProvider = agentsProvider;
        }

        public event EventHandler<AgentEventArgs> ProtectionChanged;
        public event EventHandler<AgentEventArgs> VolumesProtectionChanged;
        public event EventHandler<AgentEventArgs> ProtectionStorageChanged;

        /// <summary>
        /// Calls the full Read on every access, so each check also runs the snapshot agenda lookups
        /// for every group and volume.
        /// </summary>
        public bool IsPaused { get { return Read().IsPaused; } }

        protected override string ConfigurationName { get { return ConfigName; } }
        protected override string LoggedConfigurationName { get { return LoggedName; } }

        public void PauseProtection(ProtectionPauseType type, DateTime pauseStartTime, TimeSpan? interval = null)
        {
            // The pause state is saved only after the check below passes, so a rejected pause
            // leaves the configuration unchanged.
            var config = Read();

            // We have configurations that have Empty protection groups for machines that are VSphere ESX version 4-5 or in PhantomVM (in PhantomVM we do not want to create)
            if (!config.ProtectionGroups.Any()
                && Owner.AgentType != AgentType.PhantomVM
                && Owner.AgentType != AgentType.EsxServer_35_55
                && Owner.AgentType != AgentType.EsxServer)
            {
                // A machine with no protection groups, other than the PhantomVM and ESX server
                // types, has nothing to pause, so only this event is raised.
                _eventGenerator.GenerateEvent<AgentProtectionCannotPauseEvent, ProtectionEventDetailsInfo>(new ProtectionEventDetailsInfo(Owner.Id));

                return;
            }

            config.PauseConfiguration = new ProtectionPauseConfiguration
            {
                PauseType = type,
                PausedTimestamp = pauseStartTime,
            };

            if (type == ProtectionPauseType.ForPeriod)
            {
                // ForPeriod needs an interval; a null interval throws InvalidOperationException
                // from Nullable.Value before anything is written.
                config.PauseConfiguration.PauseInterval = interval.Value;
            }

            Write(config);

            if (type == ProtectionPauseType.Infinitely)
            {
                _eventGenerator.GenerateEvent<AgentProtectionPausedUntilResumedEvent, ProtectionEventDetailsInfo>(new ProtectionEventDetailsInfo(Owner.Id));
            }
            else if (type == ProtectionPauseType.ForPeriod)
            {
                // The event carries the start and end in local time. For example, a start of 10:00
                // UTC with a two-hour interval reports 10:00 and 12:00 UTC, each converted to
                // local time and formatted with the agents culture.
                _eventGenerator.GenerateEvent<AgentProtectionPausedForPeriodEvent, ProtectionForPeriodEventDetailsInfo>(
                    new ProtectionForPeriodEventDetailsInfo(
                        Owner.Id,
                        pauseStartTime.ToLocalTime().ToString(AgentsLocalization.Culture),
                        pauseStartTime.Add(interval.Value).ToLocalTime().ToString(AgentsLocalization.Culture)));
            }
        }

        public void ResumeProtection()
        {
            var config = Read();

            // A null PauseConfiguration is the resumed state.
            config.PauseConfiguration = null;

            Write(config);

            _eventGenerator.GenerateEvent<AgentProtectionResumedEvent, ProtectionEventDetailsInfo>(new ProtectionEventDetailsInfo(Owner.Id));
            // Runs after this agent's resume is saved, so this agent no longer counts as paused
            // when the parent checks whether all of its machines are unpaused.
            ResumeProtectionForParentIfNeeded();
        }

        public void PopulateMissingDriverIds(VolumesCollection volumes)
        {
            if (volumes == null)
            {
                throw new ArgumentNullException(nameof(volumes));
            }

            // On this agent, read the volumes from the persisted configuration and cross reference them from the provided metadata.
            // If the on-disk configuration includes volumes with an empty driver ID, populate it with the metadata since we know a driver ID should exist
            var config = Read();

            // Nothing to repair when the stored configuration has no groups.
            if (config.ProtectionGroups == null)
            {
                return;
            }

            bool configChanged = false;

            // Only stored volumes whose LastDriverId is Guid.Empty are candidates, so a driver ID
            // that is already known is never overwritten.
            foreach (AgentVolume volume in config.ProtectionGroups.Where(group => group.VolumeNames != null)
                .SelectMany(
                    group => group.VolumeNames.Where(volume => volume.LastDriverId == Guid.Empty)))
            {
                // Matches the supplied metadata volume by its Name against the stored volume. A
                // volume with no match, or whose driver ID is still unknown, keeps its empty ID.
                Volume correspondingVolume = volumes.FirstOrDefault(x => x.Name == volume);
                if (correspondingVolume != null)
                {
                    if (correspondingVolume.DriverId.HasValue)
                    {
                        _logger.Debug("Volume {0} now has driver ID {1}", volume.GuidName, correspondingVolume.DriverId.Value);
                        volume.LastDriverId = correspondingVolume.DriverId.Value;
                        configChanged = true;
                    }
                }
            }

            // If any change was made, then we need to re-write the config back to the registry.  Since this is an agent
            // this does NOT need to figure out old & new, nor all the other messaging bits that are normally part of a
            // full Write() operation
            if (configChanged)
            {
                WriteToRegistry(config);
            }
        }

        /// <summary>
        /// Moves the given volumes to the given schedule. A null schedule, or one with no scheduled
        /// items, only removes the volumes from their groups, which unprotects them.
        /// </summary>
        public void SetOrUpdateSchedule(GuidNameCollection volumeNames, TransferScheduleConfiguration schedule, bool rewriteSchedule = false)
        {
            // Runs before anything is read or changed, so an unprotected related Hyper-V host
            // stops the call.
            ValidateHyperVVirtualMachine(volumeNames);

            var config = Read();

            if (rewriteSchedule)
            {
                // With rewriteSchedule, every existing group is dropped and only the volumes
                // passed in stay protected. FillVolumeInfo does its own Read, so it still finds
                // the stored data of those volumes.
                config.ProtectionGroups.Clear();
            }

            var protectionGroups = new List<AgentProtectionGroupConfiguration>();
            var newSelectionNames = new AgentVolumeCollection();
            // Each new AgentVolume carries only the GUID name until FillVolumeInfo completes it.
            foreach (AgentVolume volume in volumeNames.Select(volumeName => new AgentVolume { GuidName = volumeName.GuidName }))
            {
                if (schedule != null && schedule.HasScheduledItems)
                {
                    FillVolumeInfo(volume);
                    newSelectionNames.Add(volume);
                }

                // Depends on Read having given every group a non-null VolumeNames. Each volume is
                // taken out of its current group, and that group is recorded once per volume, so
                // the list can hold the same group more than once.
                AgentProtectionGroupConfiguration group = config.ProtectionGroups.FirstOrDefault(x => x.VolumeNames.Contains(volume));

                if (group != null)
                {
                    protectionGroups.Add(group);
                    group.VolumeNames.Remove(volume);
                }
            }

            if (newSelectionNames.Any())
            {
                // Read gives every group a schedule, so Equals is never called on null here. If a
                // group already has an equal schedule, the volumes join it.
                AgentProtectionGroupConfiguration existentProtectionGroup = config.ProtectionGroups.FirstOrDefault(x => x.TransferScheduleConfiguration.Equals(schedule));

                if (existentProtectionGroup != null)
                {
                    existentProtectionGroup.VolumeNames.AddRange(newSelectionNames);
                }
                else
                {
                    AgentProtectionGroupConfiguration protectionGroup = protectionGroups.FirstOrDefault();

                    // The volumes' old group is reused only when it is now empty and every moved
                    // volume came from it. For example, if group G holds A and B and both move to
                    // schedule S, G gets S. If only A moves, G keeps B and a new group is made for
                    // A.
                    if (protectionGroup != null
                        && !protectionGroup.VolumeNames.Any()
                        && protectionGroups.All(group => group == protectionGroup))
                    {
                        protectionGroup.TransferScheduleConfiguration = schedule;

                        protectionGroup.VolumeNames.AddRange(newSelectionNames);
                    }
                    else
                    {
                        config.ProtectionGroups.Add(
                            new AgentProtectionGroupConfiguration
                            {
                                VolumeNames = newSelectionNames,
                                TransferScheduleConfiguration = schedule
                            });
                    }
                }
            }

            // Drops groups emptied by the moves above, including groups left empty when a volume
            // was unprotected.
            config.ProtectionGroups.RemoveAll(x => !x.VolumeNames.Any());

            Validate(config);

            Write(config);
        }

        public void SetOrUpdateStorageConfiguration(AgentProtectionStorageConfiguration storageConfiguration, bool abilityToChangeRepository)
        {
            var config = Read();

            if (abilityToChangeRepository)
            {
                // The repository changes only when the caller allows it; the encryption key and
                // safe-storing flag are always copied.
                config.StorageConfiguration.RepositoryId = storageConfiguration.RepositoryId;
            }

            // A null or empty key id is stored as String.Empty, which Validate accepts with no key
            // lookup.
            config.StorageConfiguration.EncryptionKeyId = String.IsNullOrEmpty(storageConfiguration.EncryptionKeyId) ? String.Empty : storageConfiguration.EncryptionKeyId;

            config.StorageConfiguration.EnableSafeDataStoring = storageConfiguration.EnableSafeDataStoring;

            Validate(config);

            Write(config);
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "I need all")]
        public void ReconnectVolumes(VolumesCollection volumes)
        {
            // Volume identities can only be checked against a live agent, so an agent that is not
            // online is left alone.
            if (Owner.Status != AgentStatus.Online)
            {
                _logger.Debug("Agent '{0}' isn't online, reconnect volumes won't be performed", Owner.DisplayName);
                return;
            }

            if (volumes == null)
            {
                try
                {
                    // We didn't receive the volumes, so get them manually before proceeding
                    volumes = Owner.GetSummaryMetadata(CancellationToken.None).Volumes;
                }
                catch (Exception e)
                {
                    // A failure to fetch metadata is logged and ends the call without changing the
                    // configuration.
                    _logger.TraceException(e, "Unable to reconnect agent volumes");
                    return;
                }
            }

            bool configChanged = false;

            if (volumes != null && volumes.Any())
            {
                // Be nice and set the driver ID values from the filter driver first
                PopulateMissingDriverIds(volumes);

                // Read after the driver IDs are stored, so a write below keeps them
                var config = Read();

                foreach (AgentProtectionGroupConfiguration group in config.ProtectionGroups)
                {
                    if (group.VolumeNames != null)
                    {
                        foreach (AgentVolume protectionGroupVolume in group.VolumeNames)
                        {
                            // This volume has a driver ID, check for any name changes.  Otherwise there's nothing to do for this volume
                            if (protectionGroupVolume.LastDriverId != Guid.Empty)
                            {
                                Volume volume = volumes.FirstOrDefault(
                                    x => x.DriverId.HasValue && x.DriverId.Value == protectionGroupVolume.LastDriverId);

                                if (volume != null)
                                {
                                    // If the volume with this driver ID has a different GUID name (changed mount points), fix the configuration with the new one.
                                    if (volume.Name.GuidName != protectionGroupVolume.GuidName)
                                    {
                                        _logger.Debug("Volume with driver ID {0} is now volume {1} instead of {2}", protectionGroupVolume.LastDriverId, volume.Name.GuidName,
                                            protectionGroupVolume.GuidName);
                                        protectionGroupVolume.GuidName = volume.Name.GuidName;
                                        protectionGroupVolume.DisplayName = volume.Name.DisplayName;
                                        configChanged = true;
                                    }
                                    else if (!String.Equals(volume.Name.DisplayName, protectionGroupVolume.DisplayName, StringComparison.OrdinalIgnoreCase))
                                    {
                                        _logger.Debug("Display name for volume with driver ID {0} is now '{1}' instead of '{2}'", protectionGroupVolume.LastDriverId,
                                            volume.Name.DisplayName, protectionGroupVolume.DisplayName);
                                        protectionGroupVolume.DisplayName = volume.Name.DisplayName;
                                        configChanged = true;
                                    }
                                }
                            }
                        }
                    }
                }

                if (configChanged)
                {
                    // Saves without Write, so no events fire and the old and new volume sets are
                    // not compared.
                    WriteToRegistry(config);
                }
            }
        }

        protected override AgentProtectionConfiguration Read()
        {
            var result = base.Read();

            foreach (AgentProtectionGroupConfiguration group in result.ProtectionGroups)
            {
                if (group.TransferScheduleConfiguration == null)
                {
                    // Groups stored without a schedule get a default one from the factory, which
                    // later code such as the schedule lookup in SetOrUpdateSchedule relies on.
                    group.TransferScheduleConfiguration = TransferScheduleConfigurationFactory.Create(true);
                }

                foreach (AgentVolume agentVolume in group.VolumeNames)
                {
                    // LastSnap, NextSnap and CurrentProtectionInterval are filled from the
                    // snapshot agenda and the current time on each read.
                    agentVolume.LastSnap = _agentsSnapshotsAgendaProvider.LastSnapshotTime(Owner.Id, agentVolume.GuidName);
                }

                group.NextSnap = _agentsSnapshotsAgendaProvider.NextSnapshotTime(Owner.Id, group.Id);
                group.CurrentProtectionInterval = group.TransferScheduleConfiguration.GetInterval(DateTime.Now);
            }

            return result;
        }

        protected override void Validate(AgentProtectionConfiguration config)
        {
            AgentProtectionStorageConfiguration storageConfig = config.StorageConfiguration;
            if (storageConfig == null)
            {
                return;
            }

            var newStorageConfigId = storageConfig.EncryptionKeyId;

            // No key, or the owner's current key, needs no check. Any other key on a Failover
            // agent throws.
            if (String.IsNullOrEmpty(newStorageConfigId) || storageConfig.EncryptionKeyId == Owner.EncryptionKeyId)
            {
                return;
            }
            else if (Owner.AgentType == AgentType.Failover)
            {
                throw new InvalidOperationException(
                    SafeFormatter.Format(CultureInfo.CurrentCulture, AgentsLocalization.CannotChangeEncryptionKeyForFailoverAgent));
            }

            EncryptionKeyInfo keyStatusInfo;

            // A key id the key service does not know is accepted without further checks.
            if (!_encryptionKeyService.TryGetKeyInfo(newStorageConfigId, out keyStatusInfo))
            {
                return;
            }

            // Only keys with status Default or Such are checked further: MasterTarget agents
            // accept them, and a locked one is rejected for VmWare agents.
            if (keyStatusInfo.Status == EncryptionKeyStatus.Default || keyStatusInfo.Status == EncryptionKeyStatus.Such)
            {
                if (Owner.AgentType == AgentType.MasterTarget)
                {
                    return;
                }

                if (keyStatusInfo.IsLocked && Owner.AgentType == AgentType.VmWare)
                {
                    throw new ArgumentException(SafeFormatter.Format(CultureInfo.InvariantCulture,
                        AgentsLocalization.EncryptionKeyStatusNotCorrespondsToAgentTypeErrorMessage, keyStatusInfo.Status, keyStatusInfo.Name,
                        Owner.AgentType, WhiteLabelStrings.AgentProductName));
                }
            }
        }

        protected override void Write(AgentProtectionConfiguration config)
        {
            // The stored configuration read here is the old state that the new one is compared
            // with to choose which events to raise.
            AgentProtectionConfiguration oldConfig = Read();

            Write(oldConfig, config);
        }

        protected void Write(AgentProtectionConfiguration oldConfig, AgentProtectionConfiguration newConfig)
        {
            WriteToRegistry(oldConfig, newConfig);

            // Each event that applies is combined into one delegate, so all of them are invoked
            // through a single On call after the save.
            var eventToRaise = ProtectionChanged;

            var oldVolumes = new HashSet<AgentVolume>(oldConfig.SelectVolumeNames());
            var newVolumes = newConfig.SelectVolumeNames();

            // The volume event is added only when the set of protected volumes differs, compared
            // as sets so group layout and order do not matter.
            if (!oldVolumes.SetEquals(newVolumes))
            {
                eventToRaise += VolumesProtectionChanged;
            }

            // Uses the != operator on the storage configurations to decide whether the storage
            // event is added.
            if (oldConfig.StorageConfiguration != newConfig.StorageConfiguration)
            {
                eventToRaise += ProtectionStorageChanged;
            }

            _eventGenerator.GenerateEvent<AgentProtectionConfigurationSetEvent, ProtectionEventDetailsInfo>(new ProtectionEventDetailsInfo(Owner.Id));

            // The cache is cleared before the handlers run, so they see the new settings.
            Owner.RemoveAgentInfoCache();
            On(eventToRaise);
        }

        private void FillVolumeInfo(AgentVolume volumeForFill)
        {
            Volume volume = null;
            AgentVolume agentVolume = null;

            AgentMetadata metadata = Owner.GetCachedMetadata(false);
            if (metadata != null)
            {
                // Display name and metadata come from the owner's cached metadata when it is
                // available.
                volume = metadata.Volumes.FirstOrDefault(x => x.Name.Equals(volumeForFill));
            }

            AgentProtectionGroupConfiguration group = Read().ProtectionGroups.FirstOrDefault(x => x.VolumeNames.Any(v => v.GuidName == volumeForFill.GuidName));

            if (group != null)
            {
                agentVolume = group.VolumeNames.FirstOrDefault(x => x.GuidName == volumeForFill.GuidName);
            }

            if (volume != null || agentVolume != null)
            {
                volumeForFill.DisplayName = volume != null ? volume.DisplayName : agentVolume.DisplayName;
                volumeForFill.LastSnap = _agentsSnapshotsAgendaProvider.LastSnapshotTime(Owner.Id, volumeForFill.GuidName);
                // Stored data wins for the driver ID, volume files and SharedVhdxOwners, while
                // metadata wins for the display name. For a volume that is only in the metadata,
                // the driver ID is the metadata's value, or Guid.Empty if it has none.
                volumeForFill.LastDriverId = agentVolume != null ? agentVolume.LastDriverId : (volume.DriverId.HasValue ? volume.DriverId.Value : Guid.Empty);
                volumeForFill.VolumeFiles = agentVolume != null ? agentVolume.VolumeFiles : volumeForFill.VolumeFiles;
                volumeForFill.SharedVhdxOwners = agentVolume != null ? agentVolume.SharedVhdxOwners : volumeForFill.SharedVhdxOwners;
            }
            else
            {
                // A volume found in neither the metadata nor the stored groups ends the whole
                // SetOrUpdateSchedule call.
                throw new ArgumentException(SafeFormatter.Format(CultureInfo.InvariantCulture, @"Agent does not contain volume with this id = {0}", volumeForFill.GuidName));
            }
        }

        private void WriteToRegistry(AgentProtectionConfiguration oldConfig, AgentProtectionConfiguration newConfig)
        {
            lock (Owner.LockObject)
            {
                // Builds the excluded list from the previous list plus the old volumes, minus the
                // new ones. For example, with old {A,B}, new {B,C} and earlier excluded {D}, the
                // result is {D,A}; a volume that is protected again leaves the list. Only this
                // computation runs under the owner's lock.
                newConfig.RecentlyExcludedVolumes = new AgentVolumeCollection((newConfig.RecentlyExcludedVolumes ?? new AgentVolumeCollection())
                    .Union(oldConfig.SelectVolumeNames()).Except(newConfig.SelectVolumeNames()));
            }

            // Update protected volume display names
            UpdateProtectedVolumesDisplayNames(oldConfig, newConfig);

            ConfigurationService.WriteSingleSetting(ConfigName, newConfig);
        }

        private void WriteToRegistry(AgentProtectionConfiguration newConfig)
        {
            // Uses Get rather than the overridden Read, so the old state used here has none of
            // Read's runtime values added.
            AgentProtectionConfiguration oldConfig = Get();

            WriteToRegistry(oldConfig, newConfig);
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Any failure in this code should not prevent the setting of protection settings")]
        private void UpdateProtectedVolumesDisplayNames(AgentProtectionConfiguration oldConfig, AgentProtectionConfiguration newProtectionConfig)
        {
            try
            {
                AgentMetadata metadata = Owner.GetCachedMetadata(false);

                if (metadata != null)
                {
                    AgentVolume[] protectedVolumes = oldConfig.SelectVolumeNames().Where(v => !String.IsNullOrEmpty(v.DisplayName)).ToArray();

                    // Rebuilds names only when some new volume has no display name and no old
                    // volume with a display name shares its GUID.
                    if (newProtectionConfig.ProtectionGroups != null
                        && newProtectionConfig.SelectVolumeNames().Any(volume => String.IsNullOrEmpty(volume.DisplayName)
                            && protectedVolumes.All(v => v.GuidName != volume.GuidName)))
                    {
                        // Every group's volumes are rebuilt from the metadata display names,
                        // keeping each volume's GUID name and driver ID.
                        Dictionary<string, string> volumeNames = metadata.Volumes.ToDictionary(x => x.Name.GuidName, x => x.DisplayName);

                        foreach (AgentProtectionGroupConfiguration group in newProtectionConfig.ProtectionGroups)
                        {
                            IEnumerable<AgentVolume> agentVolumes = group.VolumeNames.Select(volumeName =>
                                        new AgentVolume(
                                            volumeName.GuidName,
                                            volumeNames[volumeName.GuidName],
                                            volumeName.LastDriverId));
                            group.VolumeNames = new AgentVolumeCollection(agentVolumes);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Any exception here, such as a GUID missing from the metadata, is only logged, so
                // the save still goes ahead.
                _logger.WarnException(e, "Unable to get the current metadata for agent '{0}'; volume names in the protection configuration will not include a display name", Owner.DisplayName);
            }
        }

        [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling", Justification = "This function looks quite simple")]
        private void ValidateHyperVVirtualMachine(GuidNameCollection volumeNames)
        {
            // Only Hyper-V virtual machine agents are checked.
            if (Owner.AgentType != AgentType.VirtualMachineHyperVAgent)
            {
                return;
            }

            var metadata = Owner.GetCachedMetadata(false);

            if (metadata == null)
            {
                // It's OK to skip further validation if we don't have metadata because this validation isn't critical
                // and can be performed later.
                return;
            }
            var volumeGuidNames = volumeNames.Select(volumeName => volumeName.GuidName);

            var virtualMachineVolumes = metadata.Volumes.Where(v => volumeGuidNames.Contains(v.Name.GuidName));

            var volumesAsDeviceVolumes = virtualMachineVolumes.OfType<HyperVDeviceAsVolume>();

            // Only selected volumes of type HyperVDeviceAsVolume add hosts; a null
            // PossibleOwnerHosts adds none.
            var relatedHyperVServersIp = volumesAsDeviceVolumes.SelectMany(x => (x.PossibleOwnerHosts ?? new StringCollection())).ToList();

            var unifiedRelatedHyperVServersIpAddresses = Common.Implementation.Utilities.NetworkHelper.UnifyAddresses(relatedHyperVServersIp);

            var notProtectedHyperVAgentIps = new List<string>();

            foreach (var hyperVServerIp in unifiedRelatedHyperVServersIpAddresses)
            {
                // Each unified host address must belong to a protected agent found by host name.
                // The ones that do not are gathered so the error can list them all at once.
                var agent = _agentsProvider.ProtectedAgents.FindByHostName(hyperVServerIp);

                if (agent == null)
                {
                    notProtectedHyperVAgentIps.Add(hyperVServerIp);
                }
            }

            if (notProtectedHyperVAgentIps.Any())
            {
                throw new InvalidOperationException(String.Format(CultureInfo.InvariantCulture, AgentsLocalization.RelatedSmbServerNotProtected, String.Join(", ", notProtectedHyperVAgentIps)));
            }
        }

        private void ResumeProtectionForParentIfNeeded()
        {
            // The owner is cast to each VM type, and the overload that receives null returns at
            // once, so at most one branch does any work.
            ResumeProtectionForParentIfNeeded(Owner as IHyperVVirtualMachineAgent);
            ResumeProtectionForParentIfNeeded(Owner as IEsxVirtualMachineAgent);
        }

        private static void ResumeProtectionForParentIfNeeded(IHyperVVirtualMachineAgent hyperVVIrtualMachine)
        {
            if (hyperVVIrtualMachine == null)
            {
                return;
            }

            var hyperVServer = hyperVVIrtualMachine.GetParentHyperVServerAgent();

            if (hyperVServer == null)
            {
                return;
            }

            var hyperVCluster = hyperVServer.ClusterAgent;

            // Within a cluster, all of the cluster's machines count, not only those on this
            // server.
            var virtualMachines = hyperVCluster == null ? hyperVServer.VirtualMachineAgents : hyperVCluster.VirtualMachineAgents;

            // The parent is resumed only when none of its machines is still paused.
            if (virtualMachines.Any(vm => vm.Configuration.OfProtection.IsPaused))
            {
                return;
            }

            if (hyperVCluster != null)
            {
                hyperVCluster.Configuration.OfProtection.ResumeProtection();
            }
            else
            {
                hyperVServer.Configuration.OfProtection.ResumeProtection();
            }
        }

        private static void ResumeProtectionForParentIfNeeded(IEsxVirtualMachineAgent esxVirtualMachine)
        {
            if (esxVirtualMachine == null)
            {
                return;
            }

            var esxServer = esxVirtualMachine.EsxServerAgent;

            if (esxServer == null)
            {
                return;
            }

            var virtualMachines = esxServer.VirtualMachineAgents;

            // The ESX server is resumed only once none of its machines is still paused.
            if (virtualMachines.Any(vm => vm.Configuration.OfProtection.IsPaused))
            {
                return;
            }

            esxServer.Configuration.OfProtection.ResumeProtection();
        }

        private void On(EventHandler<AgentEventArgs> callback)
        {
            if (callback != null)
            {
                // Handlers get the owner agent as sender and in the event arguments.
                callback(Owner, new AgentEventArgs(Owner));
            }
        }
    }
}
