using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Common.Contracts.Virtualization.ESXi;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.BackgroundJobs;

namespace Replay.Core.Contracts.VSphere
{
    /// <summary>
    /// Consolidates the snapshot disks of the request's ESXi virtual machine agents.
    /// </summary>
    [DataContract(Namespace = "http://replay.com/backgroundjobs")]
    public class EsxVirtualMachinesConsolidationJobRequest : BackgroundJobRequest
    {
        public EsxVirtualMachinesConsolidationJobRequest()
        {
            SimultaneousJobsCount = 1;
        }

        /// <summary>
        /// How many virtual machines are consolidated at once.
        /// </summary>
        [DataMember]
        public int SimultaneousJobsCount { get; set; }
    }
}
