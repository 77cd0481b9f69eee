using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Common.Contracts.Metadata.Storage;
using Replay.Core.Contracts.Agents;

namespace Replay.Core.Contracts.Transfer
{
    [DataContract(Name = "transferQueueServiceConfiguration", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class TransferQueueServiceConfiguration
    {
        [DataMember(Name = "maxConcurrentTransfers")]
        public uint MaxConcurrentTransfers { get; set; }

        [DataMember(Name = "maxRetries")]
        public uint MaxRetries { get; set; }
    }
}
