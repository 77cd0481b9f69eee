using System.Runtime.Serialization;

namespace Replay.Common.Contracts.WmiApi.Environment
{
    /// <summary>
    /// The version of a system as Win32_OperatingSystem reports it (Caption, Version such as 10.0.14393, service pack).
    /// </summary>
    [DataContract(Name = "wmiVersionInfo", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class WmiVersionInfo
    {
        [DataMember(Name = "caption")]
        public string Caption { get; set; }

        [DataMember(Name = "version")]
        public string Version { get; set; }

        [DataMember(Name = "buildNumber")]
        public string BuildNumber { get; set; }

        [DataMember(Name = "servicePackMajor")]
        public ushort ServicePackMajor { get; set; }

        [DataMember(Name = "servicePackMinor")]
        public ushort ServicePackMinor { get; set; }
    }
}
