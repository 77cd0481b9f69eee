using System.Runtime.Serialization;

namespace Replay.Common.Contracts.WmiApi.Environment
{
    /// <summary>
    /// A running process of a machine as Win32_Process reports it.
    /// </summary>
    [DataContract(Name = "processInfo", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class ProcessInfo
    {
        [DataMember(Name = "processId")]
        public uint ProcessId { get; set; }

        [DataMember(Name = "name")]
        public string Name { get; set; }

        [DataMember(Name = "commandLine")]
        public string CommandLine { get; set; }
    }
}
