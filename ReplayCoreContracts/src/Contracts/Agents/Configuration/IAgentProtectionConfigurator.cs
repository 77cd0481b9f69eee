/*
 * Declares the contract for changing an agent's protection settings on top of the generic
 * configurator for AgentProtectionConfiguration. It adds three change events, a paused flag with
 * pause and resume calls, and operations on volumes, storage configuration and transfer schedule.
 * Callers that need to react to changes subscribe to the events. The interface fixes no order of
 * calls and holds no state beyond what an implementer keeps.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.Serialization;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.Configuring;
using Replay.Core.Contracts.Transfer;
using Replay.Core.Contracts.Sql;
using Replay.Core.Contracts.Oracle;
using Replay.Core.Contracts.Exchange;
using Replay.Core.Contracts.RecoveryPoints.Checks;
using Replay.Core.Contracts.VSphere;
using Replay.Core.Contracts.HyperV.SettingsConfiguration;
using Replay.Core.Contracts.Export;
using Replay.Core.Contracts.O3E.Phantom.Migration;
using Replay.Core.Contracts.Events.Configuration;
using Replay.Core.Contracts.Replication.Status;
using Replay.Core.Contracts.Replication;
using Replay.Core.Contracts.Repositories;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Contracts.Rollup;
using Replay.Core.Contracts.Settings;
using Replay.Common.Contracts.Metadata;
using Replay.Common.Contracts.Metadata.Storage;
using Replay.Common.Contracts.Metadata.Network;
using Replay.Common.Contracts.Metadata.Cluster;
using Replay.Common.Contracts.Metadata.System;
using Replay.Common.Contracts.Metadata.VolumeGroups;
using Replay.Common.Contracts.CollectionDataContracts;
using Replay.Common.Contracts.Repositories;
using WCFClientBase;
using Replay.Common.Contracts.Virtualization.HyperV;

namespace Replay.Core.Contracts.Agents.Configuration
{
    /// <summary>
    /// Inherits IConfigurator&lt;AgentProtectionConfiguration&gt;, so an implementer must also
    /// satisfy that base contract for the same configuration type.
    /// </summary>
    public interface IAgentProtectionConfigurator : IConfigurator<AgentProtectionConfiguration>
    {
        event EventHandler<AgentEventArgs> ProtectionChanged;
        event EventHandler<AgentEventArgs> VolumesProtectionChanged;
        event EventHandler<AgentEventArgs> ProtectionStorageChanged;
        bool IsPaused { get; }
        /// <summary>
        /// interval is a nullable TimeSpan defaulting to null, so PauseProtection(type, start)
        /// passes no interval; the start time is always given explicitly by the caller.
        /// </summary>
        void PauseProtection(ProtectionPauseType type, DateTime pauseStartTime, TimeSpan? interval = null);
        void ResumeProtection();
        void PopulateMissingDriverIds(VolumesCollection volumes);
        /// <summary>
        /// abilityToChangeRepository has no default, so every caller states whether the repository
        /// may change; IAgentsService.SetStorageConfiguration and RepairAgent take the same flag.
        /// </summary>
        void SetOrUpdateStorageConfiguration(AgentProtectionStorageConfiguration storageConfiguration, bool abilityToChangeRepository);
        void ReconnectVolumes(VolumesCollection volumes);
        /// <summary>
        /// rewriteSchedule defaults to false, so a two-argument call SetOrUpdateSchedule(names,
        /// schedule) is the same as passing false explicitly.
        /// </summary>
        void SetOrUpdateSchedule(GuidNameCollection volumeNames, Replay.Core.Contracts.Transfer.TransferSchedule.TransferScheduleConfiguration schedule, bool rewriteSchedule = false);
    }
}
