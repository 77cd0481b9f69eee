using System;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Events.EventDefinitions.ManagementCertificateEvents
{
    /// <summary>
    /// An Azure management certificate and the subscription it belongs to.
    /// </summary>
    [DataContract(Namespace = "http://replay.com/events")]
    public class ManagementCertificateEventDetailsInfo : EventDetailsInfo
    {
        [DataMember]
        public string CertificateSerial { get; set; }

        [DataMember]
        public Guid SubscriptionId { get; set; }

        [DataMember]
        public string SubscriptionName { get; set; }

        /// <summary>
        /// Why the certificate was not loaded (set only on a skipped load).
        /// </summary>
        [DataMember]
        public string SkipReason { get; set; }
    }
}
