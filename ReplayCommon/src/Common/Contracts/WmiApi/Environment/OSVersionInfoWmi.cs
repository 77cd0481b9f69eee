using System;
using System.Runtime.Serialization;
using Replay.Common.Contracts.Metadata.System;

namespace Replay.Common.Contracts.WmiApi.Environment
{
    /// <summary>
    /// The operating system of a machine as Win32_OperatingSystem reports it.
    /// </summary>
    [DataContract(Name = "osVersionInfoWmi", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class OSVersionInfoWmi
    {
        [DataMember(Name = "name")]
        public string Name { get; set; }

        [DataMember(Name = "osFamily")]
        public OperatingSystemFamily OsFamily { get; set; }

        /// <summary>The caption, version and service pack of the system as Win32_OperatingSystem gives them.</summary>
        [DataMember(Name = "wmiVersionInfo")]
        public WmiVersionInfo WmiVersionInfo { get; set; }

        [DataMember(Name = "productType")]
        public uint ProductType { get; set; }

        [DataMember(Name = "architecture")]
        public string Architecture { get; set; }
    }
}
