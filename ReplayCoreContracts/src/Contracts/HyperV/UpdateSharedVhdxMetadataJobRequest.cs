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
    /// Refreshes the metadata of the virtual machines that share virtual disks on a Hyper-V cluster (the cluster agent is the one agent id).
    /// </summary>
    [DataContract(Namespace = "http://replay.com/backgroundjobs")]
    public class UpdateSharedVhdxMetadataJobRequest : BackgroundJobRequest
    {
        [DataMember]
        public string ClusterName { get; set; }
    }
}
