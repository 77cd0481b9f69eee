/*
 * Reports two lists of strings, service errors and service recommendations, as a serializable
 * reply to IStatusSummaryService.SelectFailedServicesInfo.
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
    [DataContract(Name = "failedServicesInfo", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class FailedServicesInfo
    {
        /// <summary>
        /// Leaves both lists null, unlike the other constructor.
        /// </summary>
        public FailedServicesInfo() { }

        /// <summary>
        /// Turns each null argument into an empty list and copies any other sequence with ToList,
        /// so later changes to the source do not reach this object. For example, errors {"a", "b"}
        /// with null recommendations give two ServiceErrors and an empty ServiceRecommendations.
        /// </summary>
        public FailedServicesInfo(IEnumerable<string> serviceErrors, IEnumerable<string> serviceRecommendations) { ServiceErrors = serviceErrors == null ? new List<string>() : serviceErrors.ToList(); ServiceRecommendations = serviceRecommendations == null ? new List<string>() : serviceRecommendations.ToList(); }

        /// <summary>
        /// Never null after the two-argument constructor, but null after the parameterless one or
        /// after a message without this member.
        /// </summary>
        [DataMember(Name = "serviceErrors")]
        public List<string> ServiceErrors { get; set; }

        [DataMember(Name = "serviceRecommendations")]
        public List<string> ServiceRecommendations { get; set; }
    }
}
