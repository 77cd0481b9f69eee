using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Exchange.ChecksumChecks
{
    [DataContract(Name = "checksumCheckQueueServiceConfiguration", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class ChecksumCheckQueueServiceConfiguration
    {
        [DataMember(Name = "maxQueueSize")]
        public uint MaxQueueSize { get; set; }
    }
}
