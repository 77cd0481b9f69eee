using System;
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

        [DataMember(Name = "port")]
        public int Port { get; set; }

        [DataMember(Name = "timeout")]
        public TimeSpan Timeout { get; set; }

        public override string ToString()
        {
            return Path;
        }
    }
}
