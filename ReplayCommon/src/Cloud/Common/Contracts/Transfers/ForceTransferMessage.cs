using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

using Cloud.Common.Contracts.Common;

namespace Cloud.Common.Contracts.Transfers
{
    /// <summary>
    /// The cloud asks the Core to take a backup of the given machines now; a base image when ForceBase is set.
    /// </summary>
    [Serializable]
    [DataContract(Name = "forceTransferMessage", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class ForceTransferMessage : CloudMessage
    {
        public ForceTransferMessage()
        {
            AgentIds = new List<Guid>();
        }

        [DataMember(Name = "agentIds")]
        public List<Guid> AgentIds { get; set; }

        [DataMember(Name = "forceBase")]
        public bool ForceBase { get; set; }
    }
}
