namespace Replay.Core.Contracts.RecoveryPoints.Components.Exchange
{
    using System;
    using System.Runtime.Serialization;
    using Replay.Common.Contracts.Metadata.Exchange;

    /// <summary>
    /// An Exchange storage group (Exchange 2007 and older) found on a volume image.
    /// </summary>
    [DataContract]
    public class LegacyStorageGroup : LegacyStorageGroupBase
    {
        public LegacyStorageGroup()
        {
            MailStores = new LegacyMailStoreCollection();
        }

        [DataMember(Order = 1)]
        public LegacyMailStoreCollection MailStores { get; set; }

        [DataMember(Order = 2)]
        public RecoveryPointComponentStates CheckState { get; set; }
    }
}
