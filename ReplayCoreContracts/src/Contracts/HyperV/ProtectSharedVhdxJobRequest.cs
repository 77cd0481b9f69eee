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
    /// Protects one shared virtual disk of a Hyper-V cluster for the virtual machines that use it (the agent ids).
    /// </summary>
    [DataContract(Namespace = "http://replay.com/backgroundjobs")]
    public class ProtectSharedVhdxJobRequest : ChildBackgroundJobRequest
    {
        [DataMember]
        public Guid ServerId { get; set; }

        [DataMember]
        public Guid VirtualDiskId { get; set; }

        [DataMember]
        public string VirtualDiskPath { get; set; }

        [DataMember]
        public VolumeNameCollection VolumesOnSharedDisk { get; set; }

        [DataMember]
        public AgentProtectionConfiguration AgentProtectionConfiguration { get; set; }

        [DataMember]
        public bool ProtectRelatedSmbServers { get; set; }
    }
}
