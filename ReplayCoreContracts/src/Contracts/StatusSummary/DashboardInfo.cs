/*
 * Gathers four dashboard lists into one serializable reply to
 * IStatusSummaryService.SelectDashboardInfo: agents, repositories, O3EDR repositories and
 * O3EPhantom repositories. The service also returns each repository collection type alone through
 * its Get methods.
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
    [DataContract(Name = "dashboardInfo", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class DashboardInfo
    {
        /// <summary>
        /// Leaves every list null; deserialization or property setters fill them.
        /// </summary>
        public DashboardInfo() { }

        /// <summary>
        /// Stores the four collections as passed, by reference and with no null checks, so a null
        /// argument leaves that list null.
        /// </summary>
        public DashboardInfo(AgentDashboardInfoCollection agents, RepositoriesDashboardInfoCollection repositories, O3EDRRepositoryDashboardInfoCollection o3eDRRepositories, O3EPhantomRepositoryDashboardInfoCollection o3ePhantomRepositories) { Agents = agents; Repositories = repositories; O3EDRRepositories = o3eDRRepositories; O3EPhantomRepositories = o3ePhantomRepositories; }

        /// <summary>
        /// Null after the parameterless constructor, so readers should check before iterating.
        /// </summary>
        [DataMember(Name = "agents")]
        public AgentDashboardInfoCollection Agents { get; set; }

        [DataMember(Name = "repositories")]
        public RepositoriesDashboardInfoCollection Repositories { get; set; }

        /// <summary>
        /// The O3E wire names match the property names with only the first letter lowered, for
        /// example o3EDRRepositories.
        /// </summary>
        [DataMember(Name = "o3EDRRepositories")]
        public O3EDRRepositoryDashboardInfoCollection O3EDRRepositories { get; set; }

        /// <summary>
        /// Its element type differs from that of O3EDRRepositories, so the two lists cannot be
        /// swapped.
        /// </summary>
        [DataMember(Name = "o3EPhantomRepositories")]
        public O3EPhantomRepositoryDashboardInfoCollection O3EPhantomRepositories { get; set; }
    }
}
