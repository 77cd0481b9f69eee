using System;
using System.Runtime.Serialization;
using Replay.Common.Contracts.Virtualization;

namespace Replay.Core.Contracts.Export
{
    /// <summary>
    /// An agent and the location it is to be exported to, for validation.
    /// </summary>
    [DataContract(Name = "agentExportValidationParameters", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class AgentExportValidationParameters
    {
        [DataMember(Name = "agentId")]
        public Guid AgentId { get; set; }

        [DataMember(Name = "virtualMachineLocation")]
        public VirtualMachineLocation VirtualMachineLocation { get; set; }
    }
}
