/*
 * Summarises one agent's export and virtual standby state as a data contract: identity and display
 * values, whether it is a cluster, whether a virtual standby exists or is paused, its progress and
 * status, and a text description of the export target. AgentDetailsInfo nests one of these, and it
 * carries no logic of its own.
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
    [DataContract(Name = "agentExportStatusInfo", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class AgentExportStatusInfo
    {
        [DataMember(Name = "agentType")]
        public AgentType AgentType { get; set; }

        [DataMember(Name = "displayExportType")]
        public string DisplayExportType { get; set; }

        [DataMember(Name = "displayName")]
        public string DisplayName { get; set; }

        [DataMember(Name = "exportTargetDescription")]
        public string ExportTargetDescription { get; set; }

        /// <summary>
        /// Sent separately from the paused flag, the progress and the status. Nothing here keeps
        /// these values consistent with each other.
        /// </summary>
        [DataMember(Name = "hasVirtualStandby")]
        public bool HasVirtualStandby { get; set; }

        /// <summary>
        /// Stays Guid.Empty if the element is missing.
        /// </summary>
        [DataMember(Name = "id")]
        public Guid Id { get; set; }

        [DataMember(Name = "isCluster")]
        public bool IsCluster { get; set; }

        [DataMember(Name = "isExportPaused")]
        public bool IsExportPaused { get; set; }

        /// <summary>
        /// A double with no range check or unit given in this type, so readers depend on the sender
        /// for its scale.
        /// </summary>
        [DataMember(Name = "virtualStandbyProgress")]
        public double VirtualStandbyProgress { get; set; }

        /// <summary>
        /// Written fully qualified because the export namespace is not among this file's using
        /// directives.
        /// </summary>
        [DataMember(Name = "virtualStandbyStatus")]
        public Replay.Core.Contracts.Export.VirtualStandbyStatus VirtualStandbyStatus { get; set; }
    }
}
