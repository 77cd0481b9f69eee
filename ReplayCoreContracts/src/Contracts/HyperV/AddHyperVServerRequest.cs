using System.Runtime.Serialization;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.Transfer.TransferSchedule;

namespace Replay.Core.Contracts.HyperV
{
    /// <summary>
    /// Asks to protect a Hyper-V host or cluster, with the virtual machines to protect on it and its
    /// auto-deploy and auto-protection settings.
    /// </summary>
    [DataContract(Namespace = "http://ralridor.com/management/api/2010/05")]
    public class AddHyperVServerRequest : AddAgentRequest
    {
        private AddAgentRequestCollection _virtualMachinesToProtect;

        /// <summary>
        /// The virtual machines of the host to protect.
        /// </summary>
        [DataMember]
        public AddAgentRequestCollection VirtualMachinesToProtect
        {
            get { return _virtualMachinesToProtect ?? (_virtualMachinesToProtect = new AddAgentRequestCollection()); }
            set { _virtualMachinesToProtect = value; }
        }

        /// <summary>
        /// Whether the agent software is deployed to the host (and its nodes).
        /// </summary>
        [DataMember]
        public bool IsAutoDeployEnabled { get; set; }

        /// <summary>
        /// Whether new virtual machines of the host are protected on their own.
        /// </summary>
        [DataMember]
        public bool IsAutoProtectionEnabled { get; set; }

        /// <summary>
        /// Whether the virtual machines of this request are protected by auto-protection.
        /// </summary>
        [DataMember]
        public bool IsAutoProtected { get; set; }

        [DataMember]
        public ProtectionPauseConfiguration AutoProtectionPauseConfiguration { get; set; }

        [DataMember]
        public TransferScheduleConfiguration AutoProtectionScheduleConfiguration { get; set; }
    }
}
