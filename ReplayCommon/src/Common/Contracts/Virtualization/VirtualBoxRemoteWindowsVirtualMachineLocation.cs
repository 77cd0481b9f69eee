using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Virtualization
{
    /// <summary>
    /// An export to VirtualBox on a Windows machine, written through a share with its own account.
    /// </summary>
    [DataContract(Name = "virtualBoxRemoteWindowsVirtualMachineLocation", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class VirtualBoxRemoteWindowsVirtualMachineLocation : VirtualBoxVirtualMachineLocation
    {
        [DataMember(Name = "shareUserName")]
        public string ShareUserName { get; set; }

        [DataMember(Name = "sharePassword")]
        public string SharePassword { get; set; }
    }
}
