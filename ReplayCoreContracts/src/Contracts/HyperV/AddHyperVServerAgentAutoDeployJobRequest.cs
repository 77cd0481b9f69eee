using System.Runtime.Serialization;
using Replay.Common.Contracts.Virtualization.HyperV;
using Replay.Common.Contracts.Virtualization.HyperV.Protection;
using Replay.Core.Contracts.BackgroundJobs;

namespace Replay.Core.Contracts.HyperV
{
    /// <summary>
    /// Adds a Hyper-V host or cluster: deploys the agent to it where asked, protects the requested
    /// virtual machines and shared virtual disks.
    /// </summary>
    [DataContract(Namespace = "http://replay.com/backgroundjobs")]
    public class AddHyperVServerAgentAutoDeployJobRequest : BackgroundJobRequest
    {
        private HyperVSharedVhdxCollection _addSharedVirtualDisks;

        [DataMember]
        public AddHyperVServerRequest AddHyperVServerRequest { get; set; }

        /// <summary>
        /// The shared virtual disks to protect beside those of the protected virtual machines.
        /// </summary>
        [DataMember]
        public HyperVSharedVhdxCollection AddSharedVirtualDisks
        {
            get { return _addSharedVirtualDisks ?? (_addSharedVirtualDisks = new HyperVSharedVhdxCollection()); }
            set { _addSharedVirtualDisks = value; }
        }

        /// <summary>
        /// How many virtual machines are protected at the same time.
        /// </summary>
        [DataMember]
        public int ParallelProtectVirtualMachineJobsCount { get; set; }

        /// <summary>
        /// Whether the SMB servers holding files of the virtual machines are protected too.
        /// </summary>
        [DataMember]
        public bool ProtectRelatedSmbServers { get; set; }
    }
}
