using System;
using System.Runtime.Serialization;
using Replay.Common.Contracts.CollectionDataContracts;
using Replay.Common.Contracts.Metadata.Storage;
using Replay.Common.Contracts.Virtualization.HyperV;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.BackgroundJobs;

namespace Replay.Core.Contracts.HyperV
{
    /// <summary>
    /// Refreshes the metadata of one Hyper-V virtual machine (the one agent id).
    /// </summary>
    [DataContract(Namespace = "http://replay.com/backgroundjobs")]
    public class UpdateHyperVVirtualMachineMetadataJobRequest : ChildBackgroundJobRequest
    {
        [DataMember]
        public string VirtualMachineName { get; set; }
    }
}
