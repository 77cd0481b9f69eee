using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Events.EventDefinitions.Protection.Transfer
{
    [DataContract(Namespace = "http://replay.com/events")]
    public class TransferWasPromotedEventDetailInfo : TransferEventDetailsInfo
    {
        public TransferWasPromotedEventDetailInfo()
        {
        }

        public TransferWasPromotedEventDetailInfo(TransferEventDetailsInfo transferDetails)
            : base(transferDetails)
        {
        }

        /// <summary>
        /// What the queued transfer was promoted to, for example a forced or a base image transfer.
        /// </summary>
        [DataMember]
        public string PromotedTo { get; set; }
    }
}
