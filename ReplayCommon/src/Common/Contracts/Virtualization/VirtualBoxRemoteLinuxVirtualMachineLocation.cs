using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Virtualization
{
    /// <summary>
    /// An export to VirtualBox on a Linux machine, reached over SSH.
    /// </summary>
    [DataContract(Name = "virtualBoxRemoteLinuxVirtualMachineLocation", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class VirtualBoxRemoteLinuxVirtualMachineLocation : VirtualBoxVirtualMachineLocation
    {
        [DataMember(Name = "host")]
        public string Host { get; set; }

        /// <summary>SSH port; 0 means the default port 22.</summary>
        [DataMember(Name = "port")]
        public uint Port { get; set; }

        /// <summary>SSH connection and command timeout in seconds; 0 means the default.</summary>
        [DataMember(Name = "timeout")]
        public uint Timeout { get; set; }

        public override string ToString()
        {
            return Path;
        }
    }
}
