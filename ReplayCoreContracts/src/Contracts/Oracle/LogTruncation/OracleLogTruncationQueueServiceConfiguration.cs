using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Oracle.LogTruncation
{
    [DataContract(Name = "oracleLogTruncationQueueServiceConfiguration", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class OracleLogTruncationQueueServiceConfiguration
    {
        [DataMember(Name = "maxQueueSize")]
        public uint MaxQueueSize { get; set; }
    }
}
