namespace Replay.Core.Contracts.RecoveryPoints.Components.Exchange
{
    using System;
    using System.Runtime.Serialization;
    using Replay.Common.Contracts.Metadata.Exchange;

    /// <summary>
    /// An Exchange mail store found on a volume image, with the state and results of its checks.
    /// </summary>
    [DataContract]
    public class MailStore : MailStoreBase
    {
        public MailStore()
        {
            CheckResults = new ExchangeCheckResults();
        }

        [DataMember(Order = 1)]
        public RecoveryPointComponentStates CheckState { get; set; }

        [DataMember(Order = 2)]
        public ExchangeCheckResults CheckResults { get; set; }

        /// <summary>
        /// Set by name (reflection) by the mountability check job.
        /// </summary>
        [DataMember(Order = 3)]
        public DateTime LastMountabilityCheckTimestamp { get; set; }

        /// <summary>
        /// Set by name (reflection) by the checksum check job.
        /// </summary>
        [DataMember(Order = 4)]
        public DateTime LastChecksumCheckTimestamp { get; set; }
    }
}
