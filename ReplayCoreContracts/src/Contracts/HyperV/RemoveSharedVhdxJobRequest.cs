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
    /// Removes one shared virtual disk from the protection of the virtual machines of a Hyper-V cluster (the cluster agent is the agent id).
    /// </summary>
    [DataContract(Namespace = "http://replay.com/backgroundjobs")]
    public class RemoveSharedVhdxJobRequest : ChildBackgroundJobRequest
    {
        [DataMember]
        public string VirtualDiskPath { get; set; }

        [DataMember]
        public GuidCollection VirtualMachineIds { get; set; }

        [DataMember]
        public bool KeepTrackingChanges { get; set; }
    }
}
