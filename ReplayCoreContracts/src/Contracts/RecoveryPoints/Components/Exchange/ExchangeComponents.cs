namespace Replay.Core.Contracts.RecoveryPoints.Components.Exchange
{
    using System;
    using System.Runtime.Serialization;
    using System.Linq;
    using Replay.Core.Contracts.RecoveryPoints;

    /// <summary>
    /// The Exchange storage groups and mail stores found on a volume image.
    /// </summary>
    [DataContract]
    public class ExchangeComponents : Replay.Common.Contracts.Metadata.Exchange.ExchangeServerBase
    {
        public ExchangeComponents()
        {
            LegacyStorageGroups = new LegacyStorageGroupCollection();
            MailStores = new MailStoreCollection();
        }

        [DataMember(Order = 1)]
        public LegacyStorageGroupCollection LegacyStorageGroups { get; set; }

        [DataMember(Order = 2)]
        public MailStoreCollection MailStores { get; set; }

        [DataMember(Order = 3)]
        public RecoveryPointComponentStates CheckState { get; set; }

        /// <summary>
        /// Set when the machine's automatic Exchange checks are off, so the recovery point is not checked.
        /// </summary>
        [DataMember(Order = 4)]
        public bool CheckingDisabled { get; set; }

        /// <summary>
        /// The version of the Exchange server whose databases are on the volume image.
        /// </summary>
        [DataMember(Order = 5)]
        public Replay.Common.Contracts.Metadata.Exchange.ExchangeServerVersion Version { get; set; }

        /// <summary>
        /// Gets whether any mail store (standalone or within a storage group) was found.
        /// </summary>
        public bool HasDatabases
        {
            get
            {
                return (MailStores != null && MailStores.Count > 0)
                       || (LegacyStorageGroups != null && LegacyStorageGroups.Any(x => x.MailStores != null && x.MailStores.Count > 0));
            }
        }
    }
}
