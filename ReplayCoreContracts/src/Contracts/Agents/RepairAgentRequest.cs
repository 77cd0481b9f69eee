using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.Serialization;
using Replay.Core.Contracts.Transfer;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Net;
using Replay.Common.Contracts.Metadata;

namespace Replay.Core.Contracts.Agents
{
    [DataContract(Name = "repairAgentRequest", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class RepairAgentRequest
    {
        [DataMember(Name = "agentProtectionConfiguration")]
        public AgentProtectionConfiguration AgentProtectionConfiguration { get; set; }

        [DataMember(Name = "agentStorageConfiguration")]
        public AgentProtectionStorageConfiguration AgentStorageConfiguration { get; set; }

        [DataMember(Name = "deleteOldRecoveryPoints")]
        public bool DeleteOldRecoveryPoints { get; set; }

        [DataMember(Name = "descriptor")]
        public AgentDescriptor Descriptor { get; set; }

        [DataMember(Name = "keepOldSettings")]
        public bool KeepOldSettings { get; set; }

        [DataMember(Name = "pauseProtection")]
        public bool PauseProtection { get; set; }

        [DataMember(Name = "schedule")]
        public VolumeScheduleUpdateRequest Schedule { get; set; }
    }
}
