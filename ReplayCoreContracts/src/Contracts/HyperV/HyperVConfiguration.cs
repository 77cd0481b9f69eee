using System;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.HyperV
{
    /// <summary>
    /// The configuration of the Hyper-V service.
    /// </summary>
    [DataContract(Name = "hyperVConfiguration", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class HyperVConfiguration
    {
        public HyperVConfiguration()
        {
            ParallelProtectVirtualMachineJobsCount = 5;
            NightlyJobsSettings = new HyperVNightlyJobsSettings { IsNightlyJobEnabled = true };
        }

        /// <summary>
        /// How many virtual machines are protected at the same time when a host is added.
        /// </summary>
        [DataMember]
        public int ParallelProtectVirtualMachineJobsCount { get; set; }

        /// <summary>
        /// How long to wait for the metadata of a virtual machine from its host; zero keeps the agent client's own timeout.
        /// </summary>
        [DataMember]
        public TimeSpan GetMetadataTimeout { get; set; }

        [DataMember]
        public HyperVNightlyJobsSettings NightlyJobsSettings { get; set; }
    }
}
