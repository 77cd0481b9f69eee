/*
 * Data contract that names where a restore writes: the agent's GUID and the kind of target, plus
 * an RrcType and an IP address held as text.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Common.Contracts.Metadata.Storage;
using Replay.Core.Contracts.Agents;

namespace Replay.Core.Contracts.Rollback
{
    [DataContract(Name = "rollbackTarget", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class RollbackTarget
    {
        [DataMember(Name = "agentId")]
        public Guid AgentId { get; set; }

        [DataMember(Name = "type")]
        public RollbackTargetType Type { get; set; }

        /// <summary>
        /// Reads as Rrc, the zero value, when unset.
        /// </summary>
        [DataMember(Name = "rrcType")]
        public RrcType RrcType { get; set; }

        [DataMember(Name = "rrcIpAddress")]
        public string RrcIpAddress { get; set; }
    }
}
