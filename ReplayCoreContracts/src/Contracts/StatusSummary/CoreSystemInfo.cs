/*
 * Carries system details of the Core, here only the collection of its local mounts, as a
 * serializable reply to IStatusSummaryService.SelectCoreSystemInfo.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.Serialization;
using System.Linq;
using Replay.Common.Contracts.Metadata;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.Mounts;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.Agents.Configuration;
using Replay.Core.Contracts.Transfer;
using Replay.Core.Contracts.Replication.Status;
using Replay.Core.Contracts.Replication;
using Replay.Core.Contracts.Repositories;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Contracts.Rollup;
using Replay.Core.Contracts.Settings;
using Replay.Common.Contracts.Metadata.Storage;
using Replay.Common.Contracts.Metadata.Network;
using Replay.Common.Contracts.Metadata.Cluster;
using Replay.Common.Contracts.Metadata.System;
using Replay.Common.Contracts.Metadata.VolumeGroups;
using Replay.Common.Contracts.CollectionDataContracts;
using Replay.Common.Contracts.Repositories;
using WCFClientBase;
using Replay.Common.Contracts.Virtualization.HyperV;

namespace Replay.Core.Contracts.StatusSummary
{
    [DataContract(Name = "coreSystemInfo", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class CoreSystemInfo
    {
        /// <summary>
        /// Leaves LocalMounts null until a caller or a serializer sets it.
        /// </summary>
        public CoreSystemInfo() { }

        /// <summary>
        /// Takes the same fully qualified mount collection type the property uses, so the reply can
        /// be built in one step.
        /// </summary>
        public CoreSystemInfo(Replay.Core.Contracts.Mounts.LocalMountInfoCollection localMounts)
        {
            // Keeps the reference as given, without a copy or null check, so later changes to the
            // collection show through this object.
            LocalMounts = localMounts;
        }

        /// <summary>
        /// Gets or sets the recovery points mounted on the Core.
        /// </summary>
        [DataMember(Name = "localMounts")]
        public Replay.Core.Contracts.Mounts.LocalMountInfoCollection LocalMounts { get; set; }
    }
}
