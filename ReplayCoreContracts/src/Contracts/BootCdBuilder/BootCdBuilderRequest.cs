/*
 * Data contract for the background job request that builds a boot CD: ISO and log paths and the
 * Windows PE type, whether to add UltraVNC and external tools, drivers to add, and static network
 * settings. It derives from BackgroundJobRequest, so it goes through the background job system.
 */
using System.Runtime.Serialization;
using Replay.Common.Contracts.BootCdBuilder;
using Replay.Core.Contracts.BackgroundJobs;

namespace Replay.Core.Contracts.BootCdBuilder
{
    [DataContract(Name = "bootCdBuilderRequest", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class BootCdBuilderRequest : BackgroundJobRequest
    {
        /// <summary>
        /// The constructor starts DriverDescriptions empty so that callers can add drivers without
        /// a null check. DataContractSerializer does not run constructors, so a deserialized
        /// request with no driverDescriptions element still has null here.
        /// </summary>
        public BootCdBuilderRequest()
        {
            DriverDescriptions = new DriverDescriptionCollection();
        }

        [DataMember(Name = "builderParams")]
        public BootCdBuilderParams BuilderParams { get; set; }

        [DataMember(Name = "needAddUltraVnc")]
        public bool NeedAddUltraVnc { get; set; }

        [DataMember(Name = "needAddExternalTools")]
        public bool NeedAddExternalTools { get; set; }

        [DataMember(Name = "driverDescriptions")]
        public DriverDescriptionCollection DriverDescriptions { get; set; }

        [DataMember(Name = "ultraVncAutoSelectPort")]
        public bool UltraVncAutoSelectPort { get; set; }

        [DataMember(Name = "ultraVncPassword")]
        public string UltraVncPassword { get; set; }

        [DataMember(Name = "ultraVncPort")]
        public int UltraVncPort { get; set; }

        [DataMember(Name = "ipAddress")]
        public string IpAddress { get; set; }

        [DataMember(Name = "subnetMask")]
        public string SubnetMask { get; set; }

        [DataMember(Name = "defaultGateway")]
        public string DefaultGateway { get; set; }

        [DataMember(Name = "dnsServer")]
        public string DnsServer { get; set; }
    }
}
