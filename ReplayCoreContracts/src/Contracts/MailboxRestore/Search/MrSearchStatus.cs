/*
 * Reports how far a mailbox search has got: whether it has finished, and the items processed so
 * far against the total.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.MailboxRestore.Search
{
    [DataContract(Name = "mrSearchStatus", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class MrSearchStatus
    {
        [DataMember(Name = "isDone")]
        public bool IsDone { get; set; }

        [DataMember(Name = "processedItemsCount")]
        public long ProcessedItemsCount { get; set; }

        /// <summary>
        /// Example: 250 processed of 1000 total is 25% done.
        /// </summary>
        [DataMember(Name = "totalItemsCount")]
        public long TotalItemsCount { get; set; }
    }
}
