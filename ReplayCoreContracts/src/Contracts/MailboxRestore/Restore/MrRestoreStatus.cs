/*
 * The progress of a restore job: whether it finished, an error message, item counts in total,
 * processed and restored, the database being worked on, and whether the user must act.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.MailboxRestore.Restore
{
    [DataContract(Name = "mrRestoreStatus", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class MrRestoreStatus
    {
        [DataMember(Name = "isFinished")]
        public bool IsFinished { get; set; }

        [DataMember(Name = "errorMessage")]
        public string ErrorMessage { get; set; }

        [DataMember(Name = "totalItemsCount")]
        public long TotalItemsCount { get; set; }

        [DataMember(Name = "processedItemsCount")]
        public long ProcessedItemsCount { get; set; }

        [DataMember(Name = "restoredItemsCount")]
        public long RestoredItemsCount { get; set; }

        [DataMember(Name = "currentDatabaseId")]
        public Guid CurrentDatabaseId { get; set; }

        [DataMember(Name = "userInteractionRequired")]
        public bool UserInteractionRequired { get; set; }

        /// <summary>
        /// MemberwiseClone makes a shallow copy. Every member is a value type or an immutable
        /// string, so the clone shares no mutable state with the source.
        /// </summary>
        public MrRestoreStatus Clone()
        {
            return (MrRestoreStatus)MemberwiseClone();
        }
    }
}
