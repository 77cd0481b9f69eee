/*
 * Child job request for the boot CD step that writes a registry file at RegFilePath from the
 * static network settings. It carries the same four address strings as BootCdBuilderRequest.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Core.Contracts.BackgroundJobs;

namespace Replay.Core.Contracts.BootCdBuilder.Jobs
{
    [DataContract(Name = "createNetworkSettingsRegistryFileJobRequest", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class CreateNetworkSettingsRegistryFileJobRequest : ChildBackgroundJobRequest
    {
        /// <summary>
        /// Each address is a string that this type neither parses nor validates.
        /// </summary>
        [DataMember(Name = "ipAddress")]
        public string IpAddress { get; set; }

        [DataMember(Name = "subnetMask")]
        public string SubnetMask { get; set; }

        [DataMember(Name = "defaultGateway")]
        public string DefaultGateway { get; set; }

        [DataMember(Name = "dnsServer")]
        public string DnsServer { get; set; }

        [DataMember(Name = "regFilePath")]
        public string RegFilePath { get; set; }

        [DataMember(Name = "summary")]
        public string Summary { get; set; }
    }
}
