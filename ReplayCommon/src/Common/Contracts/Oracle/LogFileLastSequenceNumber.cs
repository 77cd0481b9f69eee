using System;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Oracle
{
    /// <summary>
    /// The sequence number of the last archived log of an Oracle instance that a recovery point holds.
    /// </summary>
    [DataContract(Name = "logFileLastSequenceNumber", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class LogFileLastSequenceNumber
    {
        [DataMember(Name = "oracleInstanceName")]
        public string OracleInstanceName { get; set; }

        [DataMember(Name = "sequenceNumber")]
        public long SequenceNumber { get; set; }
    }
}
