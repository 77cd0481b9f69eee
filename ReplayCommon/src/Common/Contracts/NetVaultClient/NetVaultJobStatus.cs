using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.NetVaultClient
{
    /// <summary>
    /// The progress of a tape job as reported by GetJobStatus. IsSucceeded is meaningful together
    /// with IsFinished, and ErrorMessage carries the failure text.
    /// </summary>
    [DataContract(Name = "netVaultJobStatus", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class NetVaultJobStatus
    {
        [DataMember(Name = "isFinished")]
        public bool IsFinished { get; set; }

        [DataMember(Name = "isSucceeded")]
        public bool IsSucceeded { get; set; }

        [DataMember(Name = "transferredBytes")]
        public ulong TransferredBytes { get; set; }

        [DataMember(Name = "errorMessage")]
        public string ErrorMessage { get; set; }
    }
}
