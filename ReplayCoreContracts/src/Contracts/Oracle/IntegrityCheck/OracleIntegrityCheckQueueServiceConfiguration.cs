using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Oracle.IntegrityCheck
{
    [DataContract(Name = "oracleIntegrityCheckQueueServiceConfiguration", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class OracleIntegrityCheckQueueServiceConfiguration
    {
        [DataMember(Name = "maxQueueSize")]
        public uint MaxQueueSize { get; set; }
    }
}
