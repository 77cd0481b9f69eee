using System.Runtime.Serialization;

namespace Replay.Core.Contracts.BootCdBuilder
{
    /// <summary>
    /// Where a boot CD build writes its ISO image and its log, and which Windows PE it is based on.
    /// </summary>
    [DataContract(Name = "bootCdBuilderParams", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class BootCdBuilderParams
    {
        [DataMember(Name = "windowsPeType")]
        public WindowsPeType WindowsPeType { get; set; }

        [DataMember(Name = "outputIsoFile")]
        public string OutputIsoFile { get; set; }

        [DataMember(Name = "outputLogFile")]
        public string OutputLogFile { get; set; }
    }
}
