using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Oracle.LogTruncation
{
    [DataContract(Name = "oracleLogTruncationQueueServiceConfiguration", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class OracleLogTruncationQueueServiceConfiguration
    {
        /// <summary>
        /// Without a stored setting the queue holds up to 100 requests; with 0 every new request would cancel the oldest at once.
        /// </summary>
        public OracleLogTruncationQueueServiceConfiguration()
        {
            MaxQueueSize = 100;
        }

        [DataMember(Name = "maxQueueSize")]
        public uint MaxQueueSize { get; set; }
    }
}
