using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Core.Contracts.Events.EventDefinitions.Rollback.Remount;

namespace Replay.Core.Contracts.Events.EventDefinitions.Rollback.Remount.Exchange
{
    [DataContract(Namespace = "http://replay.com/events")]
    public class ExchangeServerEventDetailsInfo : RemountEventDetailsInfo
    {
        public ExchangeServerEventDetailsInfo()
        {
        }

        public ExchangeServerEventDetailsInfo(Guid agentId, Guid jobId)
            : base(agentId, jobId)
        {
        }

        /// <summary>
        /// How many Exchange services were stopped or started.
        /// </summary>
        [DataMember]
        public int ProcessedServices { get; set; }

        /// <summary>
        /// How many Exchange services were left as they were.
        /// </summary>
        [DataMember]
        public int ExcludedServices { get; set; }
    }
}
