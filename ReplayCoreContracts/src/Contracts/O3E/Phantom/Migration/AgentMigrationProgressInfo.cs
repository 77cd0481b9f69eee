using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.Serialization;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.Agents.Configuration;
using Replay.Core.Contracts.Transfer;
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
using Replay.Common.Contracts.Repositories;
using WCFClientBase;

namespace Replay.Core.Contracts.O3E.Phantom.Migration
{
    [DataContract(Name = "agentMigrationProgressInfo", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class AgentMigrationProgressInfo
    {
        [DataMember(Name = "agentDisplayName")]
        public string AgentDisplayName { get; set; }

        [DataMember(Name = "agentId")]
        public Guid AgentId { get; set; }

        [DataMember(Name = "boundaryRecoveryPointDate")]
        public DateTime BoundaryRecoveryPointDate { get; set; }

        public AgentMigrationProgressInfo Clone() { return (AgentMigrationProgressInfo)MemberwiseClone(); }

        [DataMember(Name = "isNightlyJobEnabled")]
        public bool IsNightlyJobEnabled { get; set; }

        [DataMember(Name = "lastChainMigrated")]
        public bool LastChainMigrated { get; set; }

        [DataMember(Name = "originRepositoryId")]
        public Guid OriginRepositoryId { get; set; }

        [DataMember(Name = "targetRepositoryId")]
        public Guid TargetRepositoryId { get; set; }
    }
}
