/*
 * Result of ITransferRequester.ForceAllTransfers. The constructor gives an empty exception
 * collection; deserializing runs no constructor, so a reply lacking the member leaves it null.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Common.Contracts.Metadata.Storage;
using Replay.Core.Contracts.Agents;

namespace Replay.Core.Contracts.Transfer
{
    [DataContract(Name = "transferJobsInfo", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class TransferJobsInfo
    {
        public TransferJobsInfo()
        {
            ExceptionCollection = new TransferExceptionCollection();
        }

        [DataMember(Name = "exceptionCollection")]
        public TransferExceptionCollection ExceptionCollection { get; set; }
    }
}
