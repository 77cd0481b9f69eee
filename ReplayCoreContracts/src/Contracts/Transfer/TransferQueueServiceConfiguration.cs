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
        /// <summary>
        /// A new Core's settings: the queue takes 1 to 60 concurrent transfers, so none would ever start with 0.
        /// </summary>
        public TransferQueueServiceConfiguration()
        {
            MaxConcurrentTransfers = 3;
            MaxRetries = 3;
        }

        [DataMember(Name = "maxConcurrentTransfers")]
        public uint MaxConcurrentTransfers { get; set; }

        [DataMember(Name = "maxRetries")]
        public uint MaxRetries { get; set; }
    }
}
