using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Oracle.IntegrityCheck
{
    [DataContract(Name = "oracleIntegrityCheckQueueServiceConfiguration", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class OracleIntegrityCheckQueueServiceConfiguration
    {
        /// <summary>
        /// Without a stored setting the queue holds up to 100 requests; with 0 every new request would cancel the oldest at once.
        /// </summary>
        public OracleIntegrityCheckQueueServiceConfiguration()
        {
            MaxQueueSize = 100;
        }

        [DataMember(Name = "maxQueueSize")]
        public uint MaxQueueSize { get; set; }
    }
}
