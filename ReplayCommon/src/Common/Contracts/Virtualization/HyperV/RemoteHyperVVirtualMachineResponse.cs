using System;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Virtualization.HyperV
{
    /// <summary>
    /// The answer of the remote Hyper-V agent when a virtual machine is attached to: the session it opened.
    /// </summary>
    [DataContract(Name = "remoteHyperVVirtualMachineResponse", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class RemoteHyperVVirtualMachineResponse
    {
        [DataMember(Name = "sessionId")]
        public Guid SessionId { get; set; }
    }
}
