/*
 * Progress as two 64-bit counts and a completion flag; nothing here ties IsCompleted to
 * TransferredBytes reaching TotalBytes, so readers check the flag itself.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Common.Contracts.Metadata.Storage;

namespace Replay.Agent.Contracts.Transfer
{
    [DataContract(Name = "transferProgressInfo", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class TransferProgressInfo
    {
        [DataMember(Name = "transferredBytes")]
        public ulong TransferredBytes { get; set; }

        [DataMember(Name = "totalBytes")]
        public ulong TotalBytes { get; set; }

        [DataMember(Name = "isCompleted")]
        public bool IsCompleted { get; set; }
    }
}
