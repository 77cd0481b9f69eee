/*
 * Holds how one agent is protected: an optional pause setting, the protection groups with their
 * volumes, volumes recently excluded from protection, and storage options. The constructor fills
 * the three collections and objects so a new instance never starts with them null. IsPaused
 * derives from the pause setting alone. SelectVolumeNames gathers every volume across all groups.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.Serialization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Net;
using System.IO;
using Replay.Core.Contracts.Agents.Configuration;
using Replay.Core.Contracts.Transfer;
using Replay.Common.Contracts.Metadata;
using Replay.Core.Contracts.Repositories;
using Replay.Common.Contracts.CollectionDataContracts;
using Replay.Common.Contracts.Metadata.Storage;
using Replay.Common.Contracts.Metadata.VolumeGroups;
using Replay.Common.Contracts.Pairing;
using Replay.Common.Contracts.Transfer;
using Replay.Common.Contracts.ServiceHost;
using Replay.Agent.Contracts.Transfer;
using Replay.Core.Contracts.Replication.Status;
using Replay.Core.Contracts.Replication;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Contracts.Rollup;
using Replay.Core.Contracts.Settings;
using Replay.Common.Contracts.Metadata.Network;
using Replay.Common.Contracts.Metadata.Cluster;
using Replay.Common.Contracts.Metadata.System;
using Replay.Common.Contracts.Repositories;
using WCFClientBase;
using Replay.Common.Contracts.Virtualization.HyperV;

namespace Replay.Core.Contracts.Agents
{
    [DataContract(Name = "agentProtectionConfiguration", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class AgentProtectionConfiguration
    {
        /// <summary>
        /// The constructor guarantees non-null collections and storage settings only for instances
        /// built through it. Code that assigns null afterwards, or builds an instance some other
        /// way, can still see nulls, which is why SelectVolumeNames checks.
        /// </summary>
        public AgentProtectionConfiguration()
        {
            ProtectionGroups = new AgentProtectionGroupConfigurationCollection();
            RecentlyExcludedVolumes = new AgentVolumeCollection();
            StorageConfiguration = new AgentProtectionStorageConfiguration();
        }

        /// <summary>
        /// Protection is paused while a pause configuration is kept (pausing sets it, resuming removes it).
        /// </summary>
        public bool IsPaused { get { return PauseConfiguration != null; } }

        [DataMember(Name = "pauseConfiguration")]
        public ProtectionPauseConfiguration PauseConfiguration { get; set; }

        [DataMember(Name = "protectionGroups")]
        public AgentProtectionGroupConfigurationCollection ProtectionGroups { get; set; }

        [DataMember(Name = "recentlyExcludedVolumes")]
        public AgentVolumeCollection RecentlyExcludedVolumes { get; set; }

        /// <summary>
        /// Flattens the volume lists of all groups in group order. It skips groups whose
        /// VolumeNames is null and returns an empty list when ProtectionGroups is null. For
        /// example, groups holding [C:, D:], null and [E:] give C:, D:, E:. Volumes listed in
        /// several groups appear once for each group. ToList fixes the result at call time, so
        /// later edits to the groups do not change it.
        /// </summary>
        public IEnumerable<AgentVolume> SelectVolumeNames() { return ProtectionGroups == null ? new List<AgentVolume>() : ProtectionGroups.Where(g => g.VolumeNames != null).SelectMany(g => g.VolumeNames).ToList(); }

        [DataMember(Name = "storageConfiguration")]
        public AgentProtectionStorageConfiguration StorageConfiguration { get; set; }
    }
}
