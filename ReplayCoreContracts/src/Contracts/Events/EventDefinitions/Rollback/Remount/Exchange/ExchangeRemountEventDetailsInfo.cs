/*
 * Serializable Exchange remount details. The base constructor stores the machine as a one-element
 * AgentIds collection, along with the job id. DatabaseName has no constructor parameter and is set
 * after construction.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Core.Contracts.Events.EventDefinitions.Rollback.Remount;

namespace Replay.Core.Contracts.Events.EventDefinitions.Rollback.Remount.Exchange
{
    [DataContract(Namespace = "http://replay.com/events")]
    public class ExchangeRemountEventDetailsInfo : RemountEventDetailsInfo
    {
        public ExchangeRemountEventDetailsInfo()
        {
        }

        public ExchangeRemountEventDetailsInfo(Guid agentId, Guid jobId)
            : base(agentId, jobId)
        {
        }

        [DataMember]
        public string DatabaseName { get; set; }
    }
}
