namespace Replay.Core.Contracts.RecoveryPoints.Components.Exchange
{
    using System;
    using System.Runtime.Serialization;

    /// <summary>
    /// An Exchange storage group (Exchange 2007 and older) found on a volume image.
    /// </summary>
    [DataContract]
    public class LegacyStorageGroup
    {
        public LegacyStorageGroup()
        {
            MailStores = new MailStoreCollection();
        }

        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public MailStoreCollection MailStores { get; set; }
    }
}
