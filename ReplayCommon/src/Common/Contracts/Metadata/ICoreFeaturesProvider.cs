/*
 * Exposes read-only facts about the Core: whether O3E is enabled, its model names, and whether it
 * is an appliance and which model.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.Serialization;
using Replay.Common.Contracts.Metadata.Network;
using Replay.Common.Contracts.Metadata.Storage;
using Replay.Common.Contracts.Metadata.Cluster;
using Replay.Common.Contracts.Metadata.System;
using Replay.Common.Contracts.Metadata.VolumeGroups;
using Replay.Common.Contracts.CollectionDataContracts;
using Replay.Common.Contracts.Repositories;
using WCFClientBase;
using Replay.Common.Contracts.Virtualization.HyperV;

namespace Replay.Common.Contracts.Metadata
{
    public interface ICoreFeaturesProvider
    {
        bool IsO3EEnabled { get; }
        string ServerModelName { get; }
        /// <summary>
        /// A second model name beside ServerModelName; the interface does not say how the two
        /// relate.
        /// </summary>
        string BaseServerModelName { get; }
        bool IsAppliance { get; }
        Replay.Common.Contracts.Appliance.ApplianceModelType ApplianceModel { get; }
    }
}
