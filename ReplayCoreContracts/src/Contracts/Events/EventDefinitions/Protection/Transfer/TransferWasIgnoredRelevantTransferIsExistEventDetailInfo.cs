using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Events.EventDefinitions.Protection.Transfer
{
    [DataContract(Namespace = "http://replay.com/events")]
    public class TransferWasIgnoredRelevantTransferIsExistEventDetailInfo : TransferEventDetailsInfo
    {
        public TransferWasIgnoredRelevantTransferIsExistEventDetailInfo()
        {
        }

        public TransferWasIgnoredRelevantTransferIsExistEventDetailInfo(TransferEventDetailsInfo transferDetails)
            : base(transferDetails)
        {
        }

        /// <summary>
        /// The status of the transfer already queued or running for the same volumes.
        /// </summary>
        [DataMember]
        public string RelevantTransferStatus { get; set; }
    }
}
