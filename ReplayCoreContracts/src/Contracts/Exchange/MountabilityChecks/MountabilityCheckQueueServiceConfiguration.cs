using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Exchange.MountabilityChecks
{
    [DataContract(Name = "mountabilityCheckQueueServiceConfiguration", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class MountabilityCheckQueueServiceConfiguration
    {
        [DataMember(Name = "maxQueueSize")]
        public uint MaxQueueSize { get; set; }
    }
}
