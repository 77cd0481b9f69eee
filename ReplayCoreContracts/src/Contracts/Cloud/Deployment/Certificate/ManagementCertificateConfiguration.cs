/*
 * One management certificate together with its subscription: id, data, serial, thumbprint,
 * validity dates, subscription id and name, service management URL and failback endpoint suffix.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Cloud.Deployment.Certificate
{
    [Serializable]
    [DataContract(Name = "managementCertificateConfiguration", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class ManagementCertificateConfiguration
    {
        [DataMember(Name = "id")]
        public Guid Id { get; set; }

        [DataMember(Name = "data")]
        public string Data { get; set; }

        [DataMember(Name = "serial")]
        public string Serial { get; set; }

        [DataMember(Name = "thumbprint")]
        public string Thumbprint { get; set; }

        /// <summary>
        /// StartDate and ExpireDate are plain DateTime, and nothing here checks that the start
        /// comes before the expiry.
        /// </summary>
        [DataMember(Name = "startDate")]
        public DateTime StartDate { get; set; }

        [DataMember(Name = "expireDate")]
        public DateTime ExpireDate { get; set; }

        [DataMember(Name = "subscriptionId")]
        public Guid SubscriptionId { get; set; }

        [DataMember(Name = "subscriptionName")]
        public string SubscriptionName { get; set; }

        /// <summary>
        /// The URL is kept as a string, while IWindowsAzureWrapperFactory takes a Uri. Callers must
        /// parse it, so a malformed value only fails at that point.
        /// </summary>
        [DataMember(Name = "serviceManagementUrl")]
        public string ServiceManagementUrl { get; set; }

        [DataMember(Name = "failbackEndpointSuffix")]
        public string FailbackEndpointSuffix { get; set; }
    }
}
